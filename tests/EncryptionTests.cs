/*
 * Checks the encryption class built from a key string. Values survive encryptValue followed by
 * decryptData with the same key, a different key does not give back the plaintext, and
 * DecodeUrlString reverses two rounds of URL escaping.
 */
using System;
using framework_library;
using Xunit;

public class EncryptionTests
{
    [Fact]
    public void ValuesRoundTrip()
    {
        var crypto = new encryption("site-key");
        foreach (var value in new[] { "recId=42&mode=edit", "Ünïcode value with spaces" })
        {
            var encrypted = crypto.encryptValue(value);
            Assert.NotEqual(value, encrypted);
            Assert.Equal(value, crypto.decryptData(encrypted));
        }
    }

    [Fact]
    public void AnotherKeyDoesNotDecrypt()
    {
        var encrypted = new encryption("site-key").encryptValue("secret value");
        string decrypted;
        // A wrong key may throw or may return other text. Both count as not decrypting.
        try { decrypted = new encryption("other-key").decryptData(encrypted); }
        catch (Exception) { decrypted = null; }
        Assert.NotEqual("secret value", decrypted);
    }

    [Fact]
    public void DecodeUrlStringUndoesDoubleEncoding()
    {
        var twice = Uri.EscapeDataString(Uri.EscapeDataString("a b&c=d/e"));
        Assert.Equal("a b&c=d/e", new encryption("k").DecodeUrlString(twice));
    }
}

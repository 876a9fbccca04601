/*
 * Checks how ConfigResolver and EnvBootstrap resolve settings from environment variables,
 * configuration and an env file. Tests change process-wide environment variables through WithEnv,
 * which puts back the previous value afterwards. Parallel runs are turned off at assembly level so
 * that no test sees another test's variables.
 */
using System;
using System.IO;
using System.Net.Mail;
using framework_library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SettingsTests
{
    /// <summary>Runs the action with the variable set (null clears it), then restores it.</summary>
    internal static void WithEnv(string name, string value, Action action)
    {
        var old = Environment.GetEnvironmentVariable(name);
        // A null value removes the variable, and restoring a null old value removes it again.
        Environment.SetEnvironmentVariable(name, value);
        try { action(); }
        finally { Environment.SetEnvironmentVariable(name, old); }
    }

    [Fact]
    public void EnvironmentBeatsAppSettingsAndEmptyFallsBack()
    {
        WithEnv("SMS_USERNAME", "user-from-env", () => Assert.Equal("user-from-env", ConfigResolver.GetAppSetting("smsU")));
        // An empty environment value counts as unset, so the configured value is used instead.
        WithEnv("SMS_USERNAME", "", () => Assert.Equal("user-from-config", ConfigResolver.GetAppSetting("smsU")));
        Assert.Equal(string.Empty, ConfigResolver.GetAppSetting("not-a-setting"));
    }

    [Fact]
    public void ConnectionStringsResolveInOrder()
    {
        WithEnv("DB_CONNECTION_STRING", "from-env", () =>
        {
            Assert.Equal("from-env", ConfigResolver.GetConnectionString("Quotes"));
            // Any alias, even an unknown one, resolves to DB_CONNECTION_STRING while it is set.
            Assert.Equal("from-env", ConfigResolver.GetConnectionString("unknownAlias"));
        });
        WithEnv("DB_CONNECTION_STRING", null, () =>
        {
            Assert.Equal("quotes-from-config", ConfigResolver.GetConnectionString("Quotes"));
            Assert.Equal("legacy-from-connectionStrings", ConfigResolver.GetConnectionString("legacy"));
            // An alias with no configured value gives an empty string, not null.
            Assert.Equal(string.Empty, ConfigResolver.GetConnectionString("missing"));
        });
    }

    [Fact]
    public void ConfigureSmtpNeedsHostThenCredentials()
    {
        var client = new SmtpClient("original.host", 25);
        // Without SMTP_HOST the client keeps the host and port it was built with.
        WithEnv("SMTP_HOST", null, () => ConfigResolver.ConfigureSmtp(client));
        Assert.Equal("original.host", client.Host);
        Assert.Equal(25, client.Port);

        // Once a host is set, a missing SMTP_USER makes ConfigureSmtp throw.
        WithEnv("SMTP_HOST", "127.0.0.1", () => WithEnv("SMTP_USER", null, () =>
            Assert.Throws<InvalidOperationException>(() => ConfigResolver.ConfigureSmtp(new SmtpClient()))));
    }

    [Fact]
    public void EnvFileLoadsOnce()
    {
        var first = Path.GetTempFileName();
        // Quotes are stripped and keys and values trimmed, while comment lines, an empty key and a
        // line with no '=' set nothing.
        File.WriteAllLines(first, new[]
        {
            "# a comment",
            "ENVTEST_DOUBLE=\"a b\"",
            "ENVTEST_SINGLE='c d'",
            " ENVTEST_PLAIN = e ",
            "=no key",
            "ENVTEST_NOEQUALS",
        });
        var second = Path.GetTempFileName();
        File.WriteAllText(second, "ENVTEST_PLAIN=changed\n");

        EnvBootstrap.LoadFile(first);
        EnvBootstrap.LoadFile(second);

        Assert.True(EnvBootstrap.IsLoaded);
        Assert.Equal("a b", Environment.GetEnvironmentVariable("ENVTEST_DOUBLE"));
        Assert.Equal("c d", Environment.GetEnvironmentVariable("ENVTEST_SINGLE"));
        // The second file was ignored, so ENVTEST_PLAIN keeps the value from the first file.
        Assert.Equal("e", Environment.GetEnvironmentVariable("ENVTEST_PLAIN"));
        Assert.Null(Environment.GetEnvironmentVariable("ENVTEST_NOEQUALS"));
        Assert.Equal(first, EnvBootstrap.LoadedPath);
    }
}

/*
 * Checks that the communication class delivers email and SMS, and that exception mails support, by
 * reading back what the shared StandIns fixture's mailbox and SMS gateway received. Each test
 * calls a static communication or exception method and then inspects ReceivedEmail or SmsMessages.
 * The failure and inactive SMS paths are reached by overriding one app setting through
 * StandIns.WithAppSetting around a single send.
 */
using System;
using System.IO;
using System.Linq;
using framework_library;
using MimeKit;
using Xunit;

[Collection("stand-ins")]
public class CommunicationTests
{
    readonly StandIns _services;

    public CommunicationTests(StandIns services)
    {
        _services = services;
        // Received mail is emptied for every test, so Assert.Single and Assert.Empty count only
        // this test's messages. SMS messages are not emptied, which is why the SMS tests use
        // Contains or compare a count taken before sending.
        services.ClearReceivedEmail();
    }

    [Fact]
    public void EmailArrivesAsSent()
    {
        // The attachment lives under the temp folder so the test can check that only the file
        // name, not the full path, becomes the attachment name.
        var attachment = Path.Combine(Path.GetTempPath(), "dispatch-report.txt");
        File.WriteAllText(attachment, "attached text");
        // toAddress is a semicolon list with a trailing separator, and the To list expected below
        // has exactly two mailboxes, so the empty trailing entry adds no recipient.
        var email = new oEmail
        {
            Subject = "Monthly report", Body = "<p>Hello <b>there</b></p>", fromAddress = "sender@example.com",
            toAddress = "first@example.com;second@example.com;", ccAddress = "copy@example.com", bccAddress = "hidden@example.com",
        };
        email.Attachments.Add(attachment);

        Assert.True(communication.SendAnEmail(email, "The Sender"));

        var message = Assert.Single(_services.ReceivedEmail());
        // X-RcptTo holds the envelope recipients in order: to, cc, then bcc. The Bcc header check
        // that follows shows the hidden address reaches delivery without appearing in the headers.
        Assert.Equal("first@example.com, second@example.com, copy@example.com, hidden@example.com", message.Headers["X-RcptTo"]);
        Assert.Equal(new[] { "first@example.com", "second@example.com" }, message.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("copy@example.com", message.Cc.Mailboxes.Single().Address);
        Assert.Null(message.Headers["Bcc"]);
        Assert.Equal("Monthly report", message.Subject);
        // The display name comes from SendAnEmail's second argument, not from fromAddress.
        Assert.Equal("The Sender", message.From.Mailboxes.Single().Name);
        Assert.Equal("<p>Hello <b>there</b></p>", message.HtmlBody.Trim());
        var attached = (MimePart)Assert.Single(message.Attachments);
        Assert.Equal("dispatch-report.txt", attached.FileName);
        using (var content = new StreamReader(attached.Content.Open()))
            Assert.Equal("attached text", content.ReadToEnd());
    }

    [Fact]
    public void EmailWithoutRecipientIsNotSent()
    {
        // With no to address, SendAnEmail returns false and nothing reaches the mailbox. The
        // display-name argument can be left out.
        Assert.False(communication.SendAnEmail(new oEmail { Subject = "nobody", Body = "text", fromAddress = "sender@example.com" }));
        Assert.Empty(_services.ReceivedEmail());
    }

    [Fact]
    public void SmsReachesTheGatewayWithTheInternationalNumber()
    {
        // Worked example: "082 123 4567" loses its spaces and its leading 0 becomes +27, giving
        // +27821234567, the same result as the unspaced number on the next line.
        Assert.True(communication.SendSMSMessage(new oSMS { Number = "082 123 4567", Body = "Your order is ready" }));
        // A body with &, <, >, % and + checks that the text reaches the gateway character for
        // character.
        Assert.True(communication.SendSMSMessage(new oSMS { Number = "0821234567", Body = "Fish & chips <2 for 1>: 50% off + a drink" }));
        // Each gateway entry is the number, a tab, then the body.
        Assert.Contains("+27821234567\tYour order is ready", _services.SmsMessages());
        Assert.Contains("+27821234567\tFish & chips <2 for 1>: 50% off + a drink", _services.SmsMessages());
    }

    [Fact]
    public void RefusedSmsIsReportedToSupport()
    {
        // Starts as true so that the false assertion proves the send inside the lambda ran and
        // failed.
        bool sent = true;
        StandIns.WithAppSetting("GatewayPassword", "wrong", () =>
            sent = communication.SendSMSMessage(new oSMS { Number = "0821112222", Body = "refused text" }));

        Assert.False(sent);
        // A refused message is not recorded by the gateway. Instead, a report mail to support
        // carries the number in its subject and the gateway's reason in its body.
        Assert.DoesNotContain(_services.SmsMessages(), m => m.EndsWith("refused text"));
        var report = Assert.Single(_services.ReceivedEmail());
        Assert.Equal("SMS Failed Report - sending to+27821112222", report.Subject);
        Assert.Equal("support@example.com", report.To.Mailboxes.Single().Address);
        Assert.Contains("wrong user or password", report.HtmlBody);
    }

    [Fact]
    public void InactiveSendingAndShortNumbersSendNothing()
    {
        var before = _services.SmsMessages().Length;
        bool inactive = true;
        StandIns.WithAppSetting("SendingActive", "false", () =>
            inactive = communication.SendSMSMessage(new oSMS { Number = "0821234567", Body = "while inactive" }));

        Assert.False(inactive);
        // "0821" is too short to send even with no setting overridden.
        Assert.False(communication.SendSMSMessage(new oSMS { Number = "0821", Body = "too short" }));
        // Counts are compared because SmsMessages keeps messages from earlier tests. Unlike a
        // refused send, neither case mails a report.
        Assert.Equal(before, _services.SmsMessages().Length);
        Assert.Empty(_services.ReceivedEmail());
    }

    [Fact]
    public void FaultsAreLoggedAndMailedToSupport()
    {
        // The four-argument call both writes a pal_Exceptions row with user id 5 and mails
        // support.
        exception.HandleException("CommunicationTests", "mailed", new InvalidOperationException("mailed fault"), 5);

        Assert.Single(_services.Query("SELECT ID FROM pal_Exceptions WHERE FunctionName = 'mailed' AND UserID = 5").Rows);
        var mail = Assert.Single(_services.ReceivedEmail());
        Assert.Equal("framework_library: Exception", mail.Subject);
        Assert.Equal("support@example.com", mail.To.Mailboxes.Single().Address);
        Assert.Contains("mailed fault", mail.HtmlBody);
    }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Reflection;
using System.Threading;
using MimeKit;
using Xunit;

/// <summary>
/// Starts the stand-ins from stubs/ (built with the solution), SQL Server's on a free loopback port with
/// db/schema.sql and the SMS gateway's where App.config's GatewayAddress points, and a real SMTP server
/// (Debian's aiosmtpd, storing what it receives in a maildir), and points the library's settings at
/// them as the web application's would.
/// </summary>
public sealed class StandIns : IDisposable
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    readonly Process _process;
    readonly Process _smtp;
    readonly string _maildir = Path.Combine(Path.GetTempPath(), "framework_library-mail-" + Guid.NewGuid());

    public string ConnectionString { get; }

    public StandIns()
    {
        int sqlPort = FreePort();
        var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        var program = Path.Combine(Root, "stubs", "bin", configuration, "net10.0", "StandIns.dll");
        var settings = ConfigurationManager.AppSettings;
        var arguments = $"\"{program}\" --sql-port {sqlPort} --script \"{Path.Combine(Root, "db", "schema.sql")}\" " +
                        $"--sms-port {new Uri(settings["GatewayAddress"]).Port} --sms-user {settings["GatewayUser"]} --sms-password {settings["GatewayPassword"]}";
        _process = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        string line;
        while ((line = _process.StandardOutput.ReadLine()) != "ready")
            if (line == null) throw new InvalidOperationException("the stand-ins did not start: dotnet " + arguments);

        ConnectionString = $"Data Source=127.0.0.1,{sqlPort};User ID=sa;Password=stand-in;Pooling=false";
        Environment.SetEnvironmentVariable("DB_CONNECTION_STRING", ConnectionString);

        int smtpPort = FreePort();
        _smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m aiosmtpd -n -l 127.0.0.1:{smtpPort} -c aiosmtpd.handlers.Mailbox {_maildir}") { UseShellExecute = false });
        for (int tries = 0; !Accepts(smtpPort); tries++)
            if (tries == 100 || _smtp.HasExited) throw new InvalidOperationException("the SMTP server did not start (apt-get install python3-aiosmtpd)");
        Environment.SetEnvironmentVariable("SMTP_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("SMTP_PORT", smtpPort.ToString());
        Environment.SetEnvironmentVariable("SMTP_ENABLE_SSL", "false");
        Environment.SetEnvironmentVariable("SMTP_USER", "mailer");
        Environment.SetEnvironmentVariable("SMTP_PASSWORD", "mailer-password");
    }

    /// <summary>The emails that the SMTP server received, oldest first.</summary>
    public List<MimeMessage> ReceivedEmail()
    {
        var folder = new DirectoryInfo(Path.Combine(_maildir, "new"));
        return folder.Exists ? folder.GetFiles().OrderBy(f => f.LastWriteTimeUtc).Select(f => MimeMessage.Load(f.FullName)).ToList()
                             : new List<MimeMessage>();
    }

    public void ClearReceivedEmail()
    {
        var received = Path.Combine(_maildir, "new");
        if (Directory.Exists(received))
            foreach (var file in Directory.GetFiles(received))
                File.Delete(file);
    }

    /// <summary>The messages that the SMS gateway's stand-in accepted, one "number TAB text" each.</summary>
    public string[] SmsMessages()
    {
        using (var client = new WebClient())
            return client.DownloadString(new Uri(new Uri(ConfigurationManager.AppSettings["GatewayAddress"]), "/messages"))
                         .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Runs the action with an appSetting changed, as an edited web.config would, then restores it.
    /// Mono builds AppSettings anew on each read from the configuration it caches, and does not reload
    /// a saved file, so the setting is changed in that cached configuration.
    /// </summary>
    public static void WithAppSetting(string key, string value, Action action)
    {
        var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        var configuration = (Configuration)system.GetType().GetField("cfg", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
        var setting = configuration.AppSettings.Settings[key];
        var old = setting.Value;
        setting.Value = value;
        try { action(); }
        finally { setting.Value = old; }
    }

    /// <summary>Runs SQL on its own connection, to check what the library left in the database.</summary>
    public DataTable Query(string sql)
    {
        var table = new DataTable();
        using (var adapter = new SqlDataAdapter(sql, ConnectionString))
            adapter.Fill(table);
        return table;
    }

    public void Dispose()
    {
        _smtp.Kill();
        Directory.Delete(_maildir, true);
        _process.Kill();
        _process.WaitForExit();
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static bool Accepts(int port)
    {
        try
        {
            using (new TcpClient("127.0.0.1", port)) return true;
        }
        catch (SocketException)
        {
            Thread.Sleep(100);
            return false;
        }
    }

    static string FindRoot(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "framework_library.slnx")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

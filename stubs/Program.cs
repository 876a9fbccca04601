// Stand-ins for the outside services that framework_library talks to, for its tests and example:
// SQL Server's stand-in (TdsServer: TDS on loopback, the SQL run by SQLite) and the SMS gateway's
// stand-in (SmsGateway). Neither is the real service.
//
//   dotnet StandIns.dll --sql-port 14330 --script db/schema.sql [--db file.db]
//                       --sms-port 18080 --sms-user USER --sms-password PASSWORD
// Prints "ready" once listening and runs until stopped.
using StandIns;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
    options[args[i]] = args[i + 1];

if (options.TryGetValue("--sql-port", out var sqlPort))
{
    var db = options.GetValueOrDefault("--db") ?? Path.Combine(Path.GetTempPath(), $"sql-standin-{Environment.ProcessId}.db");
    foreach (var suffix in new[] { "", "-wal", "-shm" })
        File.Delete(db + suffix);

    var server = new TdsServer(int.Parse(sqlPort), db);
    if (options.TryGetValue("--script", out var script))
        server.RunScript(script);
    server.Start();
    Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{sqlPort} (SQLite database {db})");
}

if (options.TryGetValue("--sms-port", out var smsPort))
{
    new SmsGateway(int.Parse(smsPort), options.GetValueOrDefault("--sms-user"), options.GetValueOrDefault("--sms-password")).Start();
    Console.WriteLine($"SMS gateway stand-in on http://127.0.0.1:{smsPort}/ (GET /messages lists what it accepted)");
}

Console.WriteLine("ready");
Thread.Sleep(Timeout.Infinite);

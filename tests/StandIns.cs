using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Starts the stand-ins from stubs/ (built with the solution) on free loopback ports, SQL Server's
/// with db/schema.sql, and points the library's settings at them as the web application's would.
/// </summary>
public sealed class StandIns : IDisposable
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    readonly Process _process;

    public string ConnectionString { get; }

    public StandIns()
    {
        int sqlPort = FreePort();
        var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        var program = Path.Combine(Root, "stubs", "bin", configuration, "net10.0", "StandIns.dll");
        var arguments = $"\"{program}\" --sql-port {sqlPort} --script \"{Path.Combine(Root, "db", "schema.sql")}\"";
        _process = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        string line;
        while ((line = _process.StandardOutput.ReadLine()) != "ready")
            if (line == null) throw new InvalidOperationException("the stand-ins did not start: dotnet " + arguments);

        ConnectionString = $"Data Source=127.0.0.1,{sqlPort};User ID=sa;Password=stand-in;Pooling=false";
        Environment.SetEnvironmentVariable("DB_CONNECTION_STRING", ConnectionString);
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

    static string FindRoot(string dir)
    {
        while (!File.Exists(Path.Combine(dir, "framework_library.slnx")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir;
    }
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

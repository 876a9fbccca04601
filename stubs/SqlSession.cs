// SQL Server's stand-in (not SQL Server): one client connection's session. It translates the T-SQL
// that framework_library writes into SQLite's dialect and runs it on the shared SQLite database.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace StandIns;

enum ColType { String, Int, Long, Bool, Double, DateTime, Bytes }

sealed class ResultSet
{
    public string[] Names;
    public ColType[] Types;
    public bool[] Max;
    public List<object[]> Rows = new();
}

sealed class BatchResult
{
    public List<ResultSet> Sets = new();
    public int RecordsAffected = -1;
}

sealed class SqlSession : IDisposable
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    // Stored procedures are kept by the stand-in for every connection: name -> parameters and body.
    static readonly ConcurrentDictionary<string, (string[] Parameters, string Body)> Procedures =
        new(StringComparer.OrdinalIgnoreCase);

    static readonly Regex CreateProcedure = new(@"^(?:\s+|--[^\n]*)*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", Options);
    static readonly Regex BeginEnd = new(@"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", Options);
    static readonly Regex DynamicExec = new(@"^\s*EXEC(?:UTE)?\s*(?:\(\s*(@\w+)\s*\)|sp_executesql\s+(@\w+))\s*;?\s*$", Options);
    static readonly Regex Top = new(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*\(?\s*(\d+)\s*\)?", Options);
    // "INSERT ... VALUES (...) SELECT ...": two statements that T-SQL lets stand without ';'
    static readonly Regex ValuesThenSelect = new(@"(\bVALUES\s*\((?>[^()']+|'(?:[^']|'')*'|(?<d>\()|(?<-d>\)))*(?(d)(?!))\))\s*(?=SELECT\b)", Options);
    static readonly Regex Identity = new(@"(\[?\w+\]?)\s+(?:big)?int\s+IDENTITY\s*\(\s*-?\d+\s*,\s*-?\d+\s*\)(?:\s+NOT\s+NULL)?(?:\s+PRIMARY\s+KEY(?:\s+CLUSTERED)?)?", Options);
    static readonly Regex Describe = new(@"sys\.dm_exec_describe_first_result_set\s*\(\s*(@\w+)[^)]*\)", Options);

    readonly SqliteConnection _connection;
    SqliteTransaction _transaction;
    long _transactionCount;

    public SqlSession(string databasePath)
    {
        _connection = new SqliteConnection($"Data Source={databasePath};Default Timeout=30;Pooling=False");
        _connection.Open();
        _connection.CreateFunction("__xtype", (string decl) => SqlTypes.Find(decl).XType);
        _connection.CreateFunction("__prec", (string decl) => SqlTypes.Size(decl) ?? SqlTypes.Find(decl).Precision);
        _connection.CreateFunction("__precision", (string decl) => SqlTypes.Find(decl).Precision);
        _connection.CreateFunction("__maxlen", (string decl) => SqlTypes.MaxLength(decl));

        // The catalog views that the library's schema reader uses, as SQL Server names them.
        Execute("PRAGMA journal_mode=WAL;" +
                "CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, 'U' AS type FROM main.sqlite_master " +
                "WHERE type = 'table' AND name NOT LIKE 'sqlite%';" +
                "CREATE TEMP VIEW syscolumns AS SELECT m.rowid AS id, p.name AS name, __xtype(p.type) AS xtype, " +
                "__prec(p.type) AS prec, 0 AS iscomputed FROM main.sqlite_master m JOIN pragma_table_info(m.name) p " +
                "WHERE m.type = 'table';" +
                "CREATE TEMP TABLE systypes (name nvarchar(128), xtype int);" +
                string.Concat(SqlTypes.All.Select(t => $"INSERT INTO systypes VALUES ('{t.Name}', {t.XType});")));
    }

    /// <summary>The descriptor of the open transaction, as the client's transaction ENVCHANGE carries it.</summary>
    public long TransactionId => _transactionCount;

    public void Begin()
    {
        _transaction = _connection.BeginTransaction();
        _transactionCount++;
    }

    public void Commit()
    {
        if (_transaction == null) throw new InvalidOperationException("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        _transaction.Commit();
        _transaction = null;
    }

    /// <summary>Rolls back an open transaction, as SQL Server does on rollback, reset and close.</summary>
    public void Rollback()
    {
        _transaction?.Rollback();
        _transaction = null;
    }

    public void Dispose()
    {
        Rollback();
        _connection.Dispose();
    }

    /// <summary>Runs a stored procedure kept by the stand-in, with the call's named parameters.</summary>
    public BatchResult Call(string name, IDictionary<string, object> arguments)
    {
        if (!Procedures.TryGetValue(name.Replace("[", "").Replace("]", "").Replace("dbo.", ""), out var procedure))
            throw new InvalidOperationException($"Could not find stored procedure '{name}'.");

        // A declared parameter the call leaves out becomes NULL, where SQL Server fails for a
        // parameter with no default. Arguments the procedure does not declare are dropped without
        // an error.
        var values = procedure.Parameters.ToDictionary(p => p, p => arguments.TryGetValue(p, out var v) ? v : null,
                                                       StringComparer.OrdinalIgnoreCase);
        var exec = DynamicExec.Match(procedure.Body);
        if (exec.Success)
            return Run((string)values[exec.Groups[1].Success ? exec.Groups[1].Value : exec.Groups[2].Value], new Dictionary<string, object>());
        return Run(procedure.Body, values);
    }

    /// <summary>Runs a T-SQL batch with its named parameters (names with their '@').</summary>
    public BatchResult Run(string sql, IDictionary<string, object> parameters)
    {
        var result = new BatchResult();
        var create = CreateProcedure.Match(sql);
        if (create.Success)
        {
            var body = create.Groups[3].Value;
            var block = BeginEnd.Match(body);
            // A CREATE PROCEDURE for a name already kept silently replaces it, where SQL Server
            // reports that the object exists. Procedures live only in this process's memory, not
            // in the SQLite file, so a restart loses them.
            Procedures[create.Groups[1].Value] = (Regex.Matches(create.Groups[2].Value, @"@\w+").Select(m => m.Value).ToArray(),
                                                  block.Success ? block.Groups[1].Value : body);
            return result;
        }

        using var command = _connection.CreateCommand();
        command.Transaction = _transaction;
        command.CommandText = Translate(sql, parameters);
        foreach (var parameter in parameters)
            command.Parameters.AddWithValue(parameter.Key, ToSqlite(parameter.Value));

        using var reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount > 0)
                result.Sets.Add(ReadSet(reader));
        } while (reader.NextResult());
        // Rows affected are still reported after SET NOCOUNT ON, because Translate strips that
        // statement; SQL Server would send no count.
        result.RecordsAffected = reader.RecordsAffected;
        return result;
    }

    void Execute(string sql)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = _transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    string Translate(string sql, IDictionary<string, object> parameters)
    {
        sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", Options);
        sql = Regex.Replace(sql, @"^\s*SET\s+(?:NOCOUNT|IDENTITY_INSERT)\b[^\r\n;]*;?", "", Options | RegexOptions.Multiline);
        var top = Top.Match(sql);
        if (top.Success)
            sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT" + top.Groups[1].Value).TrimEnd().TrimEnd(';')
                  + " LIMIT " + top.Groups[2].Value;
        sql = ValuesThenSelect.Replace(sql, "$1; ");
        sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()", Options);
        // For a table that has never had a row inserted, sqlite_sequence has no entry and this
        // gives NULL, while SQL Server's IDENT_CURRENT gives the seed.
        sql = Regex.Replace(sql, @"\bIdent_Current\s*\(\s*'([^']+)'\s*\)", "(SELECT seq FROM sqlite_sequence WHERE name = '$1' COLLATE NOCASE)", Options);
        sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", Options);
        // Here TRUNCATE becomes DELETE, which leaves SQLite's AUTOINCREMENT counter where it was.
        // SQL Server's TRUNCATE TABLE resets the identity to its seed.
        sql = Regex.Replace(sql, @"\bTRUNCATE\s+TABLE\b", "DELETE FROM", Options);
        // The IDENTITY seed and increment are dropped, so every identity column starts at 1 and
        // steps by 1.
        sql = Identity.Replace(sql, "$1 INTEGER PRIMARY KEY AUTOINCREMENT");
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(-1)", Options);
        return Describe.Replace(sql, m =>
        {
            // The first result set of the query in the parameter, described through a view of it.
            var query = Translate((string)parameters[m.Groups[1].Value], parameters).TrimEnd().TrimEnd(';');
            Execute("DROP VIEW IF EXISTS temp.__describe; CREATE TEMP VIEW __describe AS " + query);
            return "(SELECT cid + 1 AS column_ordinal, name, __xtype(type) AS system_type_id, __precision(type) AS precision, " +
                   "__maxlen(type) AS max_length FROM pragma_table_info('__describe'))";
        });
    }

    static object ToSqlite(object value) => value switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        float f => (double)f,
        _ => value,
    };

    static ResultSet ReadSet(SqliteDataReader reader)
    {
        int count = reader.FieldCount;
        var set = new ResultSet
        {
            Names = Enumerable.Range(0, count).Select(reader.GetName).ToArray(),
            Types = new ColType[count],
            Max = new bool[count],
        };
        // Declared types are read before the rows; SQLite names a value's storage class where none is declared.
        var declared = Enumerable.Range(0, count).Select(reader.GetDataTypeName).ToArray();
        while (reader.Read())
        {
            var row = new object[count];
            reader.GetValues(row);
            set.Rows.Add(row);
        }

        for (int i = 0; i < count; i++)
        {
            var values = set.Rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
            var type = SqlTypes.ColumnType(declared[i]) ?? values.FirstOrDefault() switch
            {
                long => ColType.Int,
                double => ColType.Double,
                byte[] => ColType.Bytes,
                _ => ColType.String,
            };
            // The type is chosen per result set from the values: an int column whose values leave
            // the int range is sent as bigint, where SQL Server keeps the declared type.
            if (type == ColType.Int && values.Any(v => Convert.ToInt64(v, CultureInfo.InvariantCulture) is < int.MinValue or > int.MaxValue))
                type = ColType.Long;
            set.Types[i] = type;
            foreach (var row in set.Rows)
                if (row[i] is not DBNull)
                    row[i] = ConvertValue(type, row[i]);
            // Only a value longer than 4000 characters or 8000 bytes makes a column max, so an
            // nvarchar(max) column holding short values is sent with an 8000-byte limit.
            set.Max[i] = set.Rows.Any(r => r[i] is string s && s.Length > 4000 || r[i] is byte[] b && b.Length > 8000);
        }
        return set;
    }

    static object ConvertValue(ColType type, object value)
    {
        var culture = CultureInfo.InvariantCulture;
        return type switch
        {
            ColType.Int => Convert.ToInt32(value, culture),
            ColType.Long => Convert.ToInt64(value, culture),
            ColType.Bool => value is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(value, culture) != 0,
            ColType.Double => Convert.ToDouble(value, culture),
            ColType.DateTime => value is string s ? DateTime.Parse(s, culture) : Convert.ToDateTime(value, culture),
            ColType.Bytes => value as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(value, culture)),
            _ => value is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : Convert.ToString(value, culture),
        };
    }
}

/// <summary>SQL Server's types as its catalog names them, for the catalog views and result sets.</summary>
static class SqlTypes
{
    public static readonly (string Name, int XType, int Precision, int Length)[] All =
    {
        ("image", 34, 0, 16), ("text", 35, 0, 16), ("tinyint", 48, 3, 1), ("smallint", 52, 5, 2),
        ("int", 56, 10, 4), ("datetime", 61, 23, 8), ("float", 62, 53, 8), ("ntext", 99, 0, 16),
        ("bit", 104, 1, 1), ("decimal", 106, 18, 9), ("bigint", 127, 19, 8), ("varbinary", 165, 0, 8000),
        ("varchar", 167, 0, 8000), ("char", 175, 0, 8000), ("nvarchar", 231, 0, 8000), ("nchar", 239, 0, 8000),
        ("sysname", 231, 0, 256),
    };

    public static (string Name, int XType, int Precision, int Length) Find(string decl)
    {
        var name = Regex.Match(decl ?? "", @"^\s*\[?(\w*)").Groups[1].Value.ToLowerInvariant();
        if (name == "integer") name = "int";
        var found = All.FirstOrDefault(t => t.Name == name);
        return found.Name == null ? All.First(t => t.Name == "nvarchar") : found;
    }

    /// <summary>The length in a declared type such as nvarchar(50); -1 for (max).</summary>
    public static int? Size(string decl)
    {
        var match = Regex.Match(decl ?? "", @"\(\s*(-?\d+)");
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    public static int MaxLength(string decl)
    {
        var type = Find(decl);
        var size = Size(decl);
        if (size == null) return type.Length;
        return size > 0 && (type.XType == 231 || type.XType == 239) ? size.Value * 2 : size.Value;
    }

    /// <summary>The type a result column is sent as, from its declared type; null where SQLite only named a storage class.</summary>
    public static ColType? ColumnType(string decl)
    {
        var d = decl.ToLowerInvariant();
        if (d == "blob") return null;
        if (d.StartsWith("bigint")) return ColType.Long;
        if (d.Contains("int")) return ColType.Int;
        if (d.StartsWith("bit")) return ColType.Bool;
        if (d.Contains("date") || d.Contains("time")) return ColType.DateTime;
        if (d.Contains("char") || d.Contains("text") || d == "sysname") return ColType.String;
        if (d.Contains("binary") || d.Contains("image")) return ColType.Bytes;
        // Decimal and numeric columns come back as float here, not as decimal as in SQL Server.
        // Decimal parameters are likewise stored as double.
        if (d.Contains("float") || d.Contains("real") || d.Contains("double") || d.Contains("decimal") || d.Contains("numeric")) return ColType.Double;
        return null;
    }
}

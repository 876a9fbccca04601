/*
 * Exercises the dataTier method groups and the constructor schema readers against the fixture
 * database. The tier methods share one SqlCommand passed by ref. A test opens it with
 * BeginSQLCommand or BeginSQLTransaction, sets CommandText and parameters before each call, and
 * ends with CompleteSQLCommand or CompleteSQLTransaction. Results are cross-checked with
 * StandIns.Query, which runs on its own connection. Tests that write rows tag them with their own
 * sender, table or class name so their queries match only their own data.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using framework_library;
using Xunit;

[Collection("stand-ins")]
public class DataTierTests
{
    readonly StandIns _db;

    public DataTierTests(StandIns db) => _db = db;

    /// <summary>
    /// Parameters are cleared before and after, so the shared command holds only this insert's
    /// three values and later plain-text statements on it carry none. type is always 1 and status
    /// defaults to 0.
    /// </summary>
    static void AddDispatch(ref SqlCommand command, string sender, string subject, int status = 0)
    {
        command.CommandText = "INSERT INTO Dispatch (type, status, subject, sender) VALUES (1, @status, @subject, @sender)";
        command.Parameters.Clear();
        command.Parameters.AddWithValue("@status", status);
        command.Parameters.AddWithValue("@subject", subject);
        command.Parameters.AddWithValue("@sender", sender);
        dataTier.SavingMethods.AddRecord(ref command);
        command.Parameters.Clear();
    }

    [Fact]
    public void DataTierReturnsSavesAndRemoves()
    {
        var command = dataTier.CommandMethods.BeginSQLCommand();
        AddDispatch(ref command, "data-tier", "a");
        AddDispatch(ref command, "data-tier", "b");
        // Only row b gets status 2, so the MAX below is 2 while the count stays 2.
        command.CommandText = "UPDATE Dispatch SET status = 2 WHERE sender = 'data-tier' AND subject = 'b'";
        Assert.True(dataTier.SavingMethods.UpdateRecord(ref command));

        // ReturnRecordCount takes the table, the counted column and the WHERE text as arguments
        // instead of reading CommandText.
        Assert.Equal(2, dataTier.ReturnMethods.ReturnRecordCount(ref command, "Dispatch", "recId", "sender = 'data-tier'"));
        command.CommandText = "SELECT MAX(status) FROM Dispatch WHERE sender = 'data-tier'";
        Assert.Equal(2, dataTier.ReturnMethods.ReturnIntValue(ref command));
        // A NULL first value comes back from ReturnBitValue as 0.
        command.CommandText = "SELECT NULL";
        Assert.Equal(0, dataTier.ReturnMethods.ReturnBitValue(ref command));
        // Creating Flags through AddRecord shows that AddRecord runs any non-query text, DDL
        // included.
        command.CommandText = "CREATE TABLE Flags (active bit NULL)";
        dataTier.SavingMethods.AddRecord(ref command);
        command.CommandText = "INSERT INTO Flags (active) VALUES (1), (0)";
        dataTier.SavingMethods.AddRecord(ref command);
        // ReturnBitValue reads only the first row: descending order gives 1, ascending gives 0.
        command.CommandText = "SELECT active FROM Flags ORDER BY active DESC";
        Assert.Equal(1, dataTier.ReturnMethods.ReturnBitValue(ref command));
        command.CommandText = "SELECT active FROM Flags ORDER BY active";
        Assert.Equal(0, dataTier.ReturnMethods.ReturnBitValue(ref command));
        // Ordering by recId makes "a" the first row, so ReturnStringValue gives a, the DataSet
        // holds both rows, and the reader's second row is b.
        command.CommandText = "SELECT subject FROM Dispatch WHERE sender = 'data-tier' ORDER BY recId";
        Assert.Equal("a", dataTier.ReturnMethods.ReturnStringValue(ref command));
        Assert.Equal(2, dataTier.ReturnMethods.ReturnDataSet(ref command).Tables[0].Rows.Count);
        using (var reader = dataTier.ReturnMethods.ReturnDataReader(ref command))
        {
            Assert.True(reader.Read() && reader.Read());
            Assert.Equal("b", reader.GetString(0));
        }
        // RecordExists and TestQuery are true while this SELECT returns rows. After the DELETE,
        // the same kind of select makes RecordExists false.
        Assert.True(dataTier.ReturnMethods.RecordExists(ref command));
        Assert.True(dataTier.ReturnMethods.TestQuery(ref command));

        command.CommandText = "DELETE FROM Dispatch WHERE sender = 'data-tier'";
        Assert.True(dataTier.RemoveMethods.Delete(ref command));
        command.CommandText = "SELECT recId FROM Dispatch WHERE sender = 'data-tier'";
        Assert.False(dataTier.ReturnMethods.RecordExists(ref command));
        // The connection is kept in a local so its state can be checked after the command has been
        // handed to CompleteSQLCommand by ref.
        var connection = command.Connection;
        dataTier.CommandMethods.CompleteSQLCommand(ref command);
        Assert.Equal(ConnectionState.Closed, connection.State);
    }

    [Fact]
    public void TransactionalWorkIsSeenOnlyOnceCompleted()
    {
        var command = dataTier.TransactionalMethods.BeginSQLTransaction();
        AddDispatch(ref command, "transactional", "a");
        AddDispatch(ref command, "transactional", "b");
        // _db.Query uses a separate connection, so zero rows here shows the inserts are not
        // visible until CompleteSQLTransaction commits them.
        Assert.Equal(0, _db.Query("SELECT recId FROM Dispatch WHERE sender = 'transactional'").Rows.Count);

        dataTier.TransactionalMethods.CompleteSQLTransaction(ref command);
        Assert.Equal(2, _db.Query("SELECT recId FROM Dispatch WHERE sender = 'transactional'").Rows.Count);
    }

    [Fact]
    public void DataSetRowsAreSavedWithPaddedCodesAndTablesCleared()
    {
        var command = dataTier.CommandMethods.BeginSQLCommand();
        command.CommandText = "CREATE TABLE Region (CODE nvarchar(4), NAME nvarchar(50))";
        dataTier.SavingMethods.AddRecord(ref command);
        var data = new DataSet();
        var table = data.Tables.Add();
        table.Columns.Add("CODE");
        table.Columns.Add("NAME");
        // The codes have one to four digits, so the column width is tested from shortest to full.
        foreach (var code in new[] { "7", "42", "123", "1234" })
            table.Rows.Add(code, "region " + code);

        // Worked example: ConvertDataSetToSql left-pads CODE with zeros to four characters, so "7"
        // is saved as "0007", "42" as "0042", and "1234" is unchanged.
        dataTier.SavingMethods.ConvertDataSetToSql(ref command, data, "Region");
        var saved = _db.Query("SELECT CODE, NAME FROM Region ORDER BY CODE").Rows.Cast<DataRow>();
        Assert.Equal(new[] { "0007 region 7", "0042 region 42", "0123 region 123", "1234 region 1234" }, saved.Select(r => r[0] + " " + r[1]));

        // ClearTable deletes every row but keeps the table, since the following SELECT still runs.
        Assert.True(dataTier.RemoveMethods.ClearTable(ref command, "Region"));
        Assert.Empty(_db.Query("SELECT CODE FROM Region").Rows);
        dataTier.CommandMethods.CompleteSQLCommand(ref command);
    }

    [Fact]
    public void SchemaIsReadFromTheCatalog()
    {
        var schemaTables = new[] { "Dispatch", "DispatchStatus", "DispatchType", "pal_Exceptions" };
        // GetTables returns a DataSet whose first table has a tableName column. Other tests may
        // have created more tables, so only the four schema tables are compared, and they must
        // appear in alphabetical order.
        var tables = constructor.GetTables().Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["tableName"]).ToList();
        Assert.Equal(schemaTables, tables.Where(schemaTables.Contains));

        var command = dataTier.CommandMethods.BeginSQLCommand();
        // The ref overload, run on an already open command, lists the same tables in the same
        // order.
        Assert.Equal(tables, constructor.GetTables(ref command).Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["tableName"]));
        // nvarchar and sysname share a type id: each nvarchar column comes once, as nvarchar
        var fields = constructor.GetTableFields("Dispatch", ref command).Cast<oTable>().ToList();
        // Fields come back in alphabetical order, not in column order.
        Assert.Equal(new[] { "attachments", "dateSent", "message", "recId", "recipient", "sender", "status", "subject", "type" },
                     fields.Select(f => f.fieldName));
        // Worked example of dataLength: nvarchar(255) gives 255, int gives 10, and datetime gives
        // 23.
        Assert.Equal(new[] { "nvarchar 255", "int 10", "datetime 23" },
                     new[] { "subject", "recId", "dateSent" }.Select(n => fields.Single(f => f.fieldName == n)).Select(f => f.dataType + " " + f.dataLength));
        // An unknown table gives an empty collection rather than an exception.
        Assert.Empty(constructor.GetTableFields("NoSuchTable", ref command));
        dataTier.CommandMethods.CompleteSQLCommand(ref command);

        // GetCustomFields describes the columns of any query, in the query's own column order.
        var custom = constructor.GetCustomFields("SELECT subject, recId, dateSent FROM Dispatch").Cast<oTable>();
        Assert.Equal(new[] { "subject nvarchar 255", "recId int 10", "dateSent datetime 23" },
                     custom.Select(f => f.fieldName + " " + f.dataType + " " + f.dataLength));
    }

    [Fact]
    public void FaultsAreLoggedWithTheUserId()
    {
        // The user id is taken from an int directly, from an object's recId (9 here), or is 0 for
        // null. The trailing false is passed on each call.
        exception.HandleException("DataTierTests", "from an int", new InvalidOperationException("first fault"), 7, false);
        exception.HandleException("DataTierTests", "from an object", new InvalidOperationException("second fault"), new oDispatch { recId = 9 }, false);
        exception.HandleException("DataTierTests", "no user", new InvalidOperationException("third fault"), null, false);

        var rows = _db.Query("SELECT FunctionName, UserID, Exception, DateLogged FROM pal_Exceptions WHERE ClassName = 'DataTierTests' ORDER BY ID")
            .Rows.Cast<DataRow>().ToList();
        Assert.Equal(new[] { "from an int 7", "from an object 9", "no user 0" }, rows.Select(r => r["FunctionName"] + " " + r["UserID"]));
        // The Exception column text begins "Message: <message> | StackTrace:".
        Assert.StartsWith("Message: first fault | StackTrace:", (string)rows[0]["Exception"]);
        // DateLogged is compared with local time, and the window allows for a slow run.
        Assert.InRange((DateTime)rows[0]["DateLogged"], DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
    }
}

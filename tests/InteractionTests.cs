/*
 * Runs the two interaction engines, dataInteraction and dynamicInteraction, against the fixture
 * database. An oInteraction carries the request (kind, mapped type, identity field, where and
 * order text, objects) and receives the results (interList, interSet, interInt, interBool,
 * interSucess, interExceptions) in the same object. dataInteraction fills it through
 * HandleInteraction by ref. dynamicInteraction.ProcessInteraction returns it and adds options for
 * a connection key or string, transactions, stored procedures, table prefixes, DataSet results and
 * byte-array round trips. Tests that write Dispatch rows tag them with their own sender, so their
 * where clauses see only those rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using framework_library;
using Xunit;
using Kind = framework_library.enums.InteractionType;

[Collection("stand-ins")]
public class InteractionTests
{
    readonly StandIns _db;

    public InteractionTests(StandIns db) => _db = db;

    /// <summary>
    /// recId 0 marks a new row. The recipient is the same on every object, which is why a distinct
    /// select on recipient yields a single row.
    /// </summary>
    static oDispatch Dispatch(string sender, string subject, int recId = 0) => new oDispatch
    {
        recId = recId, type = (int)enums.CommunicationType.Email, subject = subject,
        message = "body of " + subject, sender = sender, recipient = "to@example.com",
    };

    /// <summary>
    /// The where clause is built by concatenating the quoted sender with extraWhere, which must
    /// start with " AND ". Ordering by recId returns rows in insertion order.
    /// </summary>
    static oInteraction Interaction(Kind kind, string sender, string extraWhere = "") => new oInteraction
    {
        interactionType = kind, interType = typeof(oDispatch), identityField = "recId",
        whereClause = "sender = '" + sender + "'" + extraWhere, orderClause = "recId",
    };

    /// <summary>
    /// Casting interList to oDispatch assumes the engine fills the list with objects of interType.
    /// </summary>
    static string[] Subjects(oInteraction interaction) => interaction.interList.Cast<oDispatch>().Select(d => d.subject).ToArray();

    [Fact]
    public void FirstEngineRunsEachKind()
    {
        // The empty prefix maps oDispatch to the Dispatch table. A prefix such as "first_" maps
        // oDocument to first_Document further down.
        var engine = new dataInteraction("");
        const string sender = "first-engine";
        var sent = new DateTime(2026, 3, 4, 5, 6, 7);

        var insert = Interaction(Kind.Insert, sender);
        insert.interObject = Dispatch(sender, "one");
        ((oDispatch)insert.interObject).dateSent = sent;
        engine.HandleInteraction(ref insert);
        var list = Interaction(Kind.Insert, sender);
        // " two " is selected back as "two", so this engine trims string values.
        list.interObjects.AddRange(new[] { Dispatch(sender, " two "), Dispatch(sender, "three") });
        engine.HandleInteraction(ref list);
        // Joining interExceptions into the failure message shows the engine's errors if the
        // assertion fails.
        Assert.True(insert.interSucess && list.interSucess, string.Join("; ", insert.interExceptions.Concat(list.interExceptions)));

        var update = Interaction(Kind.Update, sender, " AND subject = 'three'");
        // The where clause targets the row "three", and both the subject and the status of the
        // object are written to it.
        update.interObject = Dispatch(sender, "three, sent");
        ((oDispatch)update.interObject).status = (int)enums.CommunicationStatus.Success;
        engine.HandleInteraction(ref update);

        var select = Interaction(Kind.Select, sender);
        engine.HandleInteraction(ref select);
        Assert.Equal(new[] { "one", "two", "three, sent" }, Subjects(select));
        var first = (oDispatch)select.interList[0];
        // After a single-object insert, interInt equals the identity the database gave that row.
        Assert.Equal(insert.interInt, first.recId);
        Assert.Equal(sent, first.dateSent);
        Assert.Equal(DateTime.MinValue, ((oDispatch)select.interList[1]).dateSent);

        var distinct = Interaction(Kind.SelectDistinct, sender);
        distinct.interDistinct = "status";
        distinct.orderClause = "status";
        engine.HandleInteraction(ref distinct);
        // The two untouched rows share status 0 and the updated row has Success, so the distinct
        // select in status order gives 0 then 1.
        Assert.Equal(new[] { 0, 1 }, distinct.interList.Cast<oDispatch>().Select(d => d.status));

        var verify = Interaction(Kind.Verify, sender);
        engine.HandleInteraction(ref verify);
        Assert.True(verify.interBool);
        var delete = Interaction(Kind.Delete, sender);
        engine.HandleInteraction(ref delete);
        // The same verify object is run again after the delete, and its interBool turns false.
        engine.HandleInteraction(ref verify);
        Assert.True(delete.interSucess);
        Assert.False(verify.interBool);
    }

    [Fact]
    public void SecondEngineRunsEachKind()
    {
        var engine = new dynamicInteraction();
        const string sender = "second-engine";

        var insert = Interaction(Kind.Insert, sender);
        insert.interObject = Dispatch(sender, "one");
        engine.ProcessInteraction(insert);
        var list = Interaction(Kind.Insert, sender);
        list.interObjects.AddRange(new[] { Dispatch(sender, "two"), Dispatch(sender, "three") });
        engine.ProcessInteraction(list);
        Assert.True(insert.interSucess && list.interSucess, string.Join("; ", insert.interExceptions.Concat(list.interExceptions)));
        // A positive interInt shows that dynamicInteraction also reports the new identity.
        Assert.True(insert.interInt > 0);

        var update = Interaction(Kind.Update, sender, " AND subject = 'two'");
        update.interObject = Dispatch(sender, "two, sent");
        engine.ProcessInteraction(update);

        var select = engine.ProcessInteraction(Interaction(Kind.Select, sender));
        Assert.Equal(new[] { "one", "two, sent", "three" }, Subjects(select));
        Assert.Equal(insert.interInt, ((oDispatch)select.interList[0]).recId);

        var distinct = Interaction(Kind.SelectDistinct, sender);
        distinct.interDistinct = "recipient";
        distinct.orderClause = "recipient";
        // Every row has the same recipient, so the distinct select returns one entry.
        Assert.Single(engine.ProcessInteraction(distinct).interList);

        Assert.True(engine.ProcessInteraction(Interaction(Kind.Verify, sender)).interBool);
        Assert.True(engine.ProcessInteraction(Interaction(Kind.Delete, sender)).interSucess);
        var verify = engine.ProcessInteraction(Interaction(Kind.Verify, sender));
        // Verify succeeds as a query even when nothing matches: interSucess is true while
        // interBool is false.
        Assert.True(verify.interSucess);
        Assert.False(verify.interBool);
    }

    [Fact]
    public void BadTableEndsInInterExceptions()
    {
        // oAge has no matching table. Neither engine throws: each leaves interSucess false and
        // records one message that mentions Age.
        var first = new oInteraction { interactionType = Kind.Select, interType = typeof(oAge) };
        new dataInteraction("").HandleInteraction(ref first);
        var second = new dynamicInteraction().ProcessInteraction(new oInteraction { interactionType = Kind.Select, interType = typeof(oAge) });

        foreach (var interaction in new[] { first, second })
        {
            Assert.False(interaction.interSucess);
            Assert.Contains("Age", Assert.Single(interaction.interExceptions));
        }
    }

    /// <summary>
    /// Mapped by type name to a prefixed Document table, with recId as its identity column.
    /// </summary>
    public class oDocument
    {
        public int recId { get; set; }
        public string name { get; set; }
        public byte[] content { get; set; }
    }

    [Fact]
    public void NullStringsAndByteArraysAreSavedAsNull()
    {
        // Creates the prefixed table and builds a two-object insert. Separate prefixes keep the
        // two engines' rows apart.
        oInteraction Documents(string prefix)
        {
            _db.Query("CREATE TABLE " + prefix + "Document (recId int IDENTITY(1,1) NOT NULL PRIMARY KEY, name nvarchar(50) NULL, content image NULL)");
            var insert = new oInteraction { interactionType = Kind.Insert, interType = typeof(oDocument), identityField = "recId" };
            // The second object keeps all its defaults, so both name and content are null.
            insert.interObjects.AddRange(new[] { new oDocument { name = "scan", content = new byte[] { 1, 2, 3 } }, new oDocument() });
            return insert;
        }
        var first = Documents("first_");
        new dataInteraction("first_").HandleInteraction(ref first);
        var second = new dynamicInteraction().ProcessInteraction(Documents("second_"), tablePrefix: "second_");

        foreach (var (prefix, insert) in new[] { ("first_", first), ("second_", second) })
        {
            Assert.True(insert.interSucess, string.Join("; ", insert.interExceptions));
            var rows = _db.Query("SELECT name, content FROM " + prefix + "Document ORDER BY recId").Rows;
            Assert.Equal("scan", rows[0]["name"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, rows[0]["content"]);
            // A null string and a null byte array are each stored as DBNull. recId is not
            // selected, so the row holds just these two values.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, rows[1].ItemArray);
        }
    }

    [Fact]
    public void SavingAListInsertsIdentityZeroAndUpdatesTheRest()
    {
        var engine = new dynamicInteraction();
        const string sender = "save-list";
        var insert = Interaction(Kind.Insert, sender);
        insert.interObject = Dispatch(sender, "existing");
        engine.ProcessInteraction(insert);

        var save = Interaction(Kind.Update, sender);
        // Worked example: an Update with a list inserts the object whose recId is 0 and updates
        // the one with an existing identity. That leaves two rows: the original id with subject
        // "existing, changed", then "new" with a higher recId.
        save.interObjects.AddRange(new[] { Dispatch(sender, "new"), Dispatch(sender, "existing, changed", insert.interInt) });
        engine.ProcessInteraction(save);

        Assert.True(save.interSucess, string.Join("; ", save.interExceptions));
        var rows = _db.Query("SELECT recId, subject FROM Dispatch WHERE sender = 'save-list' ORDER BY recId").Rows;
        Assert.Equal(2, rows.Count);
        Assert.Equal(new object[] { insert.interInt, "existing, changed" }, rows[0].ItemArray);
        Assert.Equal("new", rows[1]["subject"]);
    }

    [Fact]
    public void StoredProceduresTakeParametersAndTheDynamicSelect()
    {
        _db.Query("CREATE PROCEDURE DispatchBySenderAndStatus @sender nvarchar(255), @status int AS " +
                  "SELECT * FROM Dispatch WHERE sender = @sender AND status = @status ORDER BY recId");
        _db.Query("CREATE PROCEDURE DispatchDynamicSelect @Query nvarchar(max) AS EXEC sp_executesql @Query");
        var engine = new dynamicInteraction();
        const string sender = "stored-procedures";
        var insert = Interaction(Kind.Insert, sender);
        insert.interObjects.AddRange(new[] { Dispatch(sender, "a"), Dispatch(sender, "b"), Dispatch("someone else", "c") });
        engine.ProcessInteraction(insert);

        var byParams = Interaction(Kind.Select, sender);
        byParams.interStoredProc = true;
        // The procedure's @sender and @status are filled from the two listed properties of filter.
        // Rows inserted with the default status match NotSent, and "c" is excluded by its sender.
        byParams.interStoredProcName = "DispatchBySenderAndStatus";
        var filter = new oDispatch { sender = sender, status = (int)enums.CommunicationStatus.NotSent };
        byParams.interStoredProcParams = new List<PropertyInfo> { typeof(oDispatch).GetProperty("sender"), typeof(oDispatch).GetProperty("status") }
            .ToDynamicParamList(filter);
        Assert.Equal(new[] { "a", "b" }, Subjects(engine.ProcessInteraction(byParams)));

        var dynamicSelect = Interaction(Kind.Select, sender, " AND subject = 'b'");
        dynamicSelect.interStoredProc = true;
        // With DynamicSelect, the engine passes its own generated SELECT, including the where and
        // order text, to the procedure as @Query, so the subject = 'b' filter still applies.
        dynamicSelect.interStoredProcDynamicSelect = true;
        dynamicSelect.interStoredProcName = "DispatchDynamicSelect";
        Assert.Equal(new[] { "b" }, Subjects(engine.ProcessInteraction(dynamicSelect)));

        // an object's null string goes to the procedure as NULL
        _db.Query("CREATE PROCEDURE DispatchAdd @sender nvarchar(255), @subject nvarchar(255) AS " +
                  "INSERT INTO Dispatch (type, status, sender, subject) VALUES (1, 0, @sender, @subject)");
        var add = Interaction(Kind.Insert, sender);
        add.interStoredProc = true;
        add.interStoredProcName = "DispatchAdd";
        add.interStoredProcParams = new List<PropertyInfo> { typeof(oDispatch).GetProperty("sender"), typeof(oDispatch).GetProperty("subject") }
            .ToDynamicParamList(new oDispatch { sender = sender, subject = null });
        Assert.True(engine.ProcessInteraction(add).interSucess, string.Join("; ", add.interExceptions));
        Assert.Single(_db.Query("SELECT recId FROM Dispatch WHERE sender = 'stored-procedures' AND subject IS NULL").Rows);
    }

    [Fact]
    public void SelectHonoursRecordLimitAndIsCollection()
    {
        var engine = new dynamicInteraction();
        const string sender = "record-limit";
        var insert = Interaction(Kind.Insert, sender);
        insert.interObjects.AddRange(new[] { Dispatch(sender, "a"), Dispatch(sender, "b"), Dispatch(sender, "c") });
        engine.ProcessInteraction(insert);

        var limited = Interaction(Kind.Select, sender);
        // The limit keeps the first two rows in recId order.
        limited.interRecordLimit = 2;
        Assert.Equal(new[] { "a", "b" }, Subjects(engine.ProcessInteraction(limited)));

        // With isCollection false, the rows are left in the first table of interSet and interList
        // stays empty.
        var asSet = engine.ProcessInteraction(Interaction(Kind.Select, sender), isCollection: false);
        Assert.Empty(asSet.interList);
        Assert.Equal(new[] { "a", "b", "c" }, asSet.interSet.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["subject"]));
    }

    [Fact]
    public void SerializedInteractionsGoInAndComeBack()
    {
        var engine = new dynamicInteraction();
        const string sender = "serialized";
        var insert = Interaction(Kind.Insert, sender);
        insert.interObjects.AddRange(new[] { Dispatch(sender, "a"), Dispatch(sender, "b") });
        // The byte-array overload takes a serialized oInteraction and returns one, so oInteraction
        // and everything it carries must go through utils' serialization in both directions.
        var inserted = (oInteraction)utils.ByteArrayToObject(engine.ProcessInteraction(utils.ObjectToByteArray(insert), isTransactional: true));
        Assert.True(inserted.interSucess, string.Join("; ", inserted.interExceptions));

        var select = (oInteraction)utils.ByteArrayToObject(engine.ProcessInteraction(utils.ObjectToByteArray(Interaction(Kind.Select, sender))));
        Assert.Equal(new[] { "a", "b" }, Subjects(select));
    }

    [Fact]
    public void TransactionsCommitAndKeysMayBeConnectionStrings()
    {
        var engine = new dynamicInteraction();
        var viaKey = Interaction(Kind.Insert, "transaction");
        viaKey.interObject = Dispatch("transaction", "by key");
        // "conn" is resolved as a connection-string key, while the next call passes a full
        // connection string. Both transactions commit.
        engine.ProcessInteraction(viaKey, "conn", isTransactional: true);
        var viaString = Interaction(Kind.Insert, "transaction");
        viaString.interObject = Dispatch("transaction", "by connection string");
        engine.ProcessInteraction(viaString, _db.ConnectionString, isTransactional: true);

        Assert.True(viaKey.interSucess && viaString.interSucess, string.Join("; ", viaKey.interExceptions.Concat(viaString.interExceptions)));
        var select = engine.ProcessInteraction(Interaction(Kind.Select, "transaction"), _db.ConnectionString);
        Assert.Equal(new[] { "by key", "by connection string" }, Subjects(select));

        // a failure inside the transaction rolls it back; one that stops it from beginning is reported too
        var failing = new oInteraction { interactionType = Kind.Update, query = "INSERT INTO Dispatch (type, status, sender) VALUES (1, 0, 'rolled back'); UPDATE NoSuchTable SET x = 1" };
        engine.ProcessInteraction(failing, "conn", isTransactional: true);
        // A two-second connect timeout with pooling off makes the open fail quickly and without a
        // cached connection. That failure, before any transaction begins, is still reported as a
        // single exception.
        var unreachable = engine.ProcessInteraction(Interaction(Kind.Select, "transaction"), "Data Source=127.0.0.1,1;Connect Timeout=2;Pooling=false", isTransactional: true);
        foreach (var interaction in new[] { failing, unreachable })
        {
            Assert.False(interaction.interSucess);
            Assert.Single(interaction.interExceptions);
        }
        // No 'rolled back' row remains, confirming the rollback.
        Assert.Empty(_db.Query("SELECT recId FROM Dispatch WHERE sender = 'rolled back'").Rows);
    }
}

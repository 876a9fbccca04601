/*
 * Runs one database operation described by an oInteraction (select, insert, update, delete, verify
 * or select distinct) and writes the results, success flag and error messages back onto that same
 * object. Each ProcessInteraction overload opens a command, optionally inside a transaction,
 * through the dataTier helpers. It then takes one of three routes: the caller's raw query, a named
 * stored procedure whose parameters come from buildParametersOnCommand, or SQL text made by the
 * private build* methods. The build* methods derive the table name from interType plus the
 * _tblPrefix field, which ProcessInteraction sets at the start of each call, so it must be set
 * before they run. Exceptions raised inside the try are caught and their messages recorded on the
 * interaction instead of reaching the caller.
 */
using static framework_library.dataTier;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections;
using System.Data.SqlClient;
using System.Reflection;

    namespace framework_library
    {
        /// <summary>
        /// Keeps one piece of per-call state, the table prefix, in an instance field, so any use of
        /// the same instance shares that value across calls.
        /// </summary>
        public class dynamicInteraction
        {
            #region Class Setup

            /// <summary>
            /// Put in front of the derived table name by each of the six statement builders; an
            /// empty prefix uses the name alone. Example: prefix "app_" with interType oItem gives
            /// table "app_Item", and an empty prefix gives "Item".
            /// </summary>
            private string _tblPrefix = string.Empty;

            /// <summary>
            /// Does no setup; the only state, _tblPrefix, is written by ProcessInteraction.
            /// </summary>
            public  dynamicInteraction()
            { }

            #endregion

                #region ProcessInteraction

    /// <summary>
    /// Byte-array entry point: it deserializes an oInteraction, runs it exactly as the object
    /// overload does, and serializes it again in finally, so bytes come back after both success and
    /// failure. A key of "conn" picks the default Begin methods, and any other key is passed to the
    /// Dynamic variants. isCollection only affects Select.
    /// </summary>
    public byte[] ProcessInteraction(byte[] _interactionData, string key = "conn", bool isTransactional = false, string tablePrefix="",bool isCollection=true)
            {
                // Both start as fresh objects so that catch and finally still have something to
                // work on if deserialization or opening the connection throws.
                SqlCommand command = new SqlCommand();
                oInteraction interaction = new oInteraction();
                bool hasQuery = false;
                byte[] _byte=null;
                try
                {
                    // Must come before any build* call, because every builder reads the prefix
                    // from this field and not from the argument.
                    _tblPrefix = tablePrefix;
                    //cast the bytearray to an oInteraction object
                    interaction = (oInteraction)utils.ByteArrayToObject(_interactionData);
                    

                    // A query made only of whitespace counts as no query. For every type except
                    // Select, a non-blank query wins over both the stored procedure and the
                    // builders. Select checks interStoredProc first.
                    if (interaction.query.Trim() != string.Empty)
                        hasQuery = true;

                    // The transactional Begin methods are paired with CompleteSQLTransaction in
                    // finally, and the plain ones with CompleteSQLCommand.
                    if (isTransactional)
                    {
                        // Only the exact literal "conn" uses the default Begin method; any other
                        // key, even one that differs only in case, goes to
                        // BeginDynamicSQLTransaction.
                        if (key == "conn")
                            command = TransactionalMethods.BeginSQLTransaction(key);
                        else
                            command = TransactionalMethods.BeginDynamicSQLTransaction(key);
                    }
                        
                    else
                    {
                        if (key == "conn")
                            command = CommandMethods.BeginSQLCommand(key);
                        else
                            command = CommandMethods.BeginDynamicSQLCommand(key);
                    }

                    // A using statement with a null resource disposes nothing. So only a
                    // non-transactional connection is disposed when the block ends, and a
                    // transactional one stays open for CompleteSQLTransaction in finally.
                    using (isTransactional ? null : command.Connection)
                    {
                        // There is no default case. An interactionType not listed here runs
                        // nothing, and interSucess keeps whatever value the caller sent.
                        switch (interaction.interactionType)
                        {
                            case enums.InteractionType.Select:
                                // In the stored-procedure route the procedure name becomes
                                // CommandText, and SELECT text is only sent to it when a dynamic
                                // select is asked for.
                                if (interaction.interStoredProc)
                                {

                                    //patch for dynamic select
                                    string ssql = buildSelectInteraction(interaction, ref command);

                                    // The SELECT text is built first and only kept in a local.
                                    // Switching to StoredProcedure does not use it unless
                                    // interStoredProcDynamicSelect passes it on below.
                                    command.CommandType = CommandType.StoredProcedure;
                                    buildParametersOnCommand(interaction, ref command);
    
                                    // @Query has to be added after buildParametersOnCommand,
                                    // because that method clears the collection before adding the
                                    // procedure parameters and would drop it.
                                    if (interaction.interStoredProcDynamicSelect)
                                    {
                                        command.Parameters.Add(new SqlParameter("@Query", ssql));
                                    }

                                    // Set last: the builder above only returned a string, so the
                                    // procedure name is the text that actually runs.
                                    command.CommandText = interaction.interStoredProcName;
                                 }
                                    else
                                    {
                                        // Without a stored procedure, the caller's query is used
                                        // as-is; otherwise the statement comes from
                                        // buildSelectInteraction.
                                        if (!hasQuery)
                                            command.CommandText = buildSelectInteraction(interaction, ref command);
                                        else
                                            command.CommandText = interaction.query;
                                    }

                                            // The 180-second timeout is applied only to Select;
                                            // every other type runs with whatever timeout the
                                            // Begin method gave the command.
                                            command.CommandTimeout=180;

                                            // The result set stays on the interaction as a DataSet
                                            // whether or not it is also converted to a list.
                                            interaction.interSet = ReturnMethods.ReturnDataSet(ref command);

                                            // When isCollection is true, the first table is
                                            // converted to a list of interType and then
                                            // DataSet.Clear removes the rows while keeping the
                                            // table schema. When it is false, the rows stay in
                                            // interSet and interList is left untouched.
                                            if (isCollection)
                                            {
                                                // Reads Tables[0], so the query must return at least
                                                // one result set.
                                                interaction.interList = utils.ConvertDataTableToList(interaction.interSet.Tables[0], interaction.interType);
                                                interaction.interSet.Clear();
                                            }
                                            // Set only after execution and conversion have both
                                            // finished; any throw before this point goes to catch
                                            // and leaves it false.
                                            interaction.interSucess = true;
                                break;
                            case enums.InteractionType.Insert:
                                if (!hasQuery)
                                {
                                    // In the procedure route interSucess becomes true whatever
                                    // integer comes back. The built single-object route needs a
                                    // value greater than 0.
                                    if (interaction.interStoredProc)
                                    {
                                        
                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                        // ReturnIntValue's result is stored as returned; nothing
                                        // here checks it.
                                        interaction.interInt = ReturnMethods.ReturnIntValue(ref command);
                                        interaction.interSucess = true;
                                        // Clearing prevents the same parameter names being added
                                        // twice if the command is used again before it is
                                        // completed.
                                        command.Parameters.Clear();
                                    }
                                    else
                                    {
                                        // The INSERT text is built once and shared by every object
                                        // in the list. Only the parameters are rebuilt for each
                                        // object.
                                        command.CommandText = buildInsertInteraction(interaction, ref command);
                                        if (interaction.interObjects.Count > 0)
                                        {
                                            // Each object is inserted in turn with AddRecord.
                                            // interSucess is overwritten on every pass, so its
                                            // final value reflects only the last object, and
                                            // interInt is not set in this route.
                                            foreach (var interObject in interaction.interObjects)
                                            {
                                                buildParamsInteraction(interObject, interaction.identityField, ref command);
                                                interaction.interSucess = dataTier.SavingMethods.AddRecord(ref command);
                                                // Clearing between objects is required, because
                                                // every object adds parameters with the same names.
                                                command.Parameters.Clear();
                                            }
                                        }
                                        else
                                        {
                                            // For one object, ReturnIntValue reads the value
                                            // selected by the SCOPE_IDENTITY() tail that
                                            // buildInsertInteraction appends. A result of 0 or
                                            // less leaves interSucess false.
                                            buildParamsInteraction(interaction.interObject, interaction.identityField, ref command);
                                            interaction.interInt = ReturnMethods.ReturnIntValue(ref command);
                                            if(interaction.interInt>0)
                                            interaction.interSucess = true;

                                            command.Parameters.Clear();
                                        }
                                    }
                                }
                                else
                                {
                                    // With a raw query, success also needs an integer result
                                    // greater than 0, so that query must select a value.
                                    command.CommandText = interaction.query;
                                    interaction.interInt = ReturnMethods.ReturnIntValue(ref command);
                                    if (interaction.interInt > 0)
                                        interaction.interSucess = true;
                                }
                                break;
                            case enums.InteractionType.Update:
                                if (!hasQuery)
                                {
                                    if (interaction.interStoredProc)
                                    {
                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                        // For the procedure route, interSucess follows the boolean
                                        // returned by UpdateRecord.
                                        interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                        if (interaction.interBool)
                                            interaction.interSucess = true;
                                        command.Parameters.Clear();
                                    }
                                    else
                                    {
                                        // With a list, each object is saved as an insert or an
                                        // update depending on its identity value. The
                                        // single-object route below always updates.
                                        if (interaction.interObjects.Count > 0)
                                        {
                                            foreach (var interObject in interaction.interObjects)
                                            {
                                                // Searches the object's runtime properties for the
                                                // identity field, ignoring case. An object with no
                                                // such property is skipped and nothing is run for
                                                // it.
                                                foreach (PropertyInfo prop in interObject.GetType().GetProperties())
                                                {
                                                    if (prop.Name.ToLower() == interaction.identityField.ToLower())
                                                    {
                                                        // The identity value is compared as text. Example:
                                                        // Id 0 gives "0" and an INSERT; Id 42 gives "42" and
                                                        // an UPDATE with WHERE Id = @Id. A null identity
                                                        // value throws here and ends the whole call in
                                                        // catch.
                                                        string val = prop.GetValue(interObject, null).ToString();
                                                        if (val == "0")
                                                        {
                                                            command.CommandText = buildInsertInteraction(interaction, ref command);
                                                        }
                                                        else
                                                        {
                                                            // Overwrites the caller's whereClause on the shared
                                                            // interaction, so after a list update it holds the
                                                            // identity condition.
                                                            interaction.whereClause = interaction.identityField + " = @" + interaction.identityField;
                                                            command.CommandText = buildUpdateInteraction(interaction, ref command);
                                                        }
                                                        // buildParamsInteraction leaves out the identity
                                                        // property. The identity parameter is therefore
                                                        // added separately, and only for the update case,
                                                        // where the WHERE clause needs it.
                                                        buildParamsInteraction(interObject, interaction.identityField, ref command);
                                                        if (val != "0")
                                                            command.Parameters.Add(new SqlParameter("@" + interaction.identityField, prop.GetValue(interObject, null)));
                                                        // Inserts in this route also run through
                                                        // UpdateRecord, not AddRecord, and interSucess again
                                                        // reflects only the outcome of the last object.
                                                        interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                                        if (interaction.interBool)
                                                            interaction.interSucess = true;
                                                        command.Parameters.Clear();
                                                        // Leaves the property scan once the identity
                                                        // property has been handled, so each object runs
                                                        // exactly one statement.
                                                        break;
                                                    }
                                                }
                                            }
                                            
                                        }
                                        else
                                        {
                                            // A single object is updated with the caller's
                                            // whereClause as given. The identity value is not
                                            // bound as a parameter here, so that clause may only
                                            // use the literals or the parameters of the other
                                            // properties.
                                            command.CommandText = buildUpdateInteraction(interaction, ref command);
                                            buildParamsInteraction(interaction.interObject, interaction.identityField, ref command);
                                            interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                            if (interaction.interBool)
                                                interaction.interSucess = true;
                                            command.Parameters.Clear();
                                        }//count
                                    }//storedProc
                                }
                                else
                                {
                                    // A raw query goes straight to UpdateRecord, and its boolean
                                    // result decides interSucess.
                                    command.CommandText = interaction.query;
                                    interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                    if (interaction.interBool)
                                        interaction.interSucess = true;
                                }
                                break;
                            // All three routes only set CommandText and CommandType; execution
                            // happens once, after the branch.
                            case enums.InteractionType.Delete:
                                if (!hasQuery)
                                {
                                    if (interaction.interStoredProc)
                                    {
                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                    }
                                    else
                                    {
                                        // With an empty whereClause the built statement has no
                                        // WHERE and applies to every row of the table.
                                        command.CommandText = buildDeleteInteraction(interaction);
                                    }//storedPRoc
                                }
                                else
                                    command.CommandText = interaction.query;

                                // interSucess follows the boolean from RemoveMethods.Delete.
                                interaction.interBool = dataTier.RemoveMethods.Delete(ref command);
                                if (interaction.interBool)
                                    interaction.interSucess = true;
                                break;
                            // interBool reports whether a record exists, and interSucess only
                            // reports that the check ran without an exception.
                            case enums.InteractionType.Verify:
                                if (!hasQuery)
                                {
                                    if (interaction.interStoredProc)
                                    {
                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                    }
                                    else
                                    {
                                        command.CommandText = buildVerifyInteraction(interaction);
                                    }
                                }
                                else
                                    command.CommandText = interaction.query;

                                interaction.interBool = dataTier.ReturnMethods.RecordExists(ref command);
                                interaction.interSucess = true;
                                break;
                            // Has no stored-procedure route and no 180-second timeout. It always
                            // converts to a list and keeps the rows in interSet, whatever
                            // isCollection says.
                            case enums.InteractionType.SelectDistinct:
                                if (!hasQuery)
                                    command.CommandText = buildSelectDistinctInteraction(interaction);
                                else
                                    command.CommandText = interaction.query;

                                                    interaction.interSet = ReturnMethods.ReturnDataSet(ref command);
                                                    interaction.interList = utils.ConvertDataTableToList(interaction.interSet.Tables[0], interaction.interType);
                                                    interaction.interSucess = true;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A rollback is only tried when the command really carries a transaction, so a
                    // failure while opening one skips it.
                    if(isTransactional && command.Transaction != null)
                        command.Transaction.Rollback();

                    CommandMethods.CompleteSQLCommand(ref command);
                    // Only the exception message is kept; the type and stack trace are not stored
                    // on the interaction.
                    interaction.interExceptions.Add(ex.Message);
                    interaction.interSucess = false;
                }
                finally
                {
                    if(isTransactional)
                        TransactionalMethods.CompleteSQLTransaction(ref command);
                    else
                        CommandMethods.CompleteSQLCommand(ref command);

                    // Serializing in finally means the returned bytes carry the exception messages
                    // when the operation failed.
                    _byte = utils.ObjectToByteArray(interaction);
                }
                return _byte;
            }

    /// <summary>
    /// Object entry point with the same flow as the byte-array overload. It works directly on the
    /// instance passed in, so the caller's object is changed even when the call fails, and it is
    /// returned without serialization.
    /// </summary>
    public oInteraction ProcessInteraction(oInteraction _interaction, string key = "conn", bool isTransactional = false, string tablePrefix = "", bool isCollection = true)
            {
                // As in the byte-array overload, this gives catch and finally a command even if
                // Begin throws.
                SqlCommand command = new SqlCommand();
                oInteraction interaction = new oInteraction();
                bool hasQuery = false;
                try
                {
                    _tblPrefix = tablePrefix;
                    // Reference assignment, not a copy; every change below is made on the caller's
                    // object.
                    interaction = _interaction;


                    // A null query throws on Trim and is reported through interExceptions.
                    if (interaction.query.Trim() != string.Empty)
                        hasQuery = true;

                    if (isTransactional)
                    {
                        if (key == "conn")
                            command = TransactionalMethods.BeginSQLTransaction(key);
                        else
                            command = TransactionalMethods.BeginDynamicSQLTransaction(key);
                    }

                    else
                    {
                        if (key == "conn")
                            command = CommandMethods.BeginSQLCommand(key);
                        else
                            command = CommandMethods.BeginDynamicSQLCommand(key);
                    }

                    // A null using resource means only non-transactional connections are disposed
                    // at the end of this block.
                    using (isTransactional ? null : command.Connection)
                    {
                        switch (interaction.interactionType)
                        {
                            case enums.InteractionType.Select:
                                // The stored procedure takes priority over a raw query, just as in
                                // the other overload.
                                if (interaction.interStoredProc)
                                {

                                    //patch for dynamic select
                                    string ssql = buildSelectInteraction(interaction, ref command);

                                    command.CommandType = CommandType.StoredProcedure;
                                    buildParametersOnCommand(interaction, ref command);

                                    // @Query is added only after buildParametersOnCommand has
                                    // cleared and refilled the parameters.
                                    if (interaction.interStoredProcDynamicSelect)
                                    {
                                        command.Parameters.Add(new SqlParameter("@Query", ssql));
                                    }

                                    command.CommandText = interaction.interStoredProcName;
                                }
                                else
                                {
                                    if (!hasQuery)
                                        command.CommandText = buildSelectInteraction(interaction, ref command);
                                    else
                                        command.CommandText = interaction.query;
                                }

                                // The extended timeout applies to Select only.
                                command.CommandTimeout = 180;

                                interaction.interSet = ReturnMethods.ReturnDataSet(ref command);

                                // Clear keeps the table schema but removes the rows, so interSet
                                // comes back empty when a list is produced.
                                if (isCollection)
                                {
                                    interaction.interList = utils.ConvertDataTableToList(interaction.interSet.Tables[0], interaction.interType);
                                    interaction.interSet.Clear();
                                }
                                interaction.interSucess = true;
                                break;
                            case enums.InteractionType.Insert:
                                if (!hasQuery)
                                {
                                    if (interaction.interStoredProc)
                                    {

                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                        interaction.interInt = ReturnMethods.ReturnIntValue(ref command);
                                        // Set without checking the procedure's integer result.
                                        interaction.interSucess = true;
                                        command.Parameters.Clear();
                                    }
                                    else
                                    {
                                        command.CommandText = buildInsertInteraction(interaction, ref command);
                                        if (interaction.interObjects.Count > 0)
                                        {
                                            // Each object is inserted with the shared INSERT text,
                                            // and interSucess keeps only the result of the last
                                            // AddRecord.
                                            foreach (var interObject in interaction.interObjects)
                                            {
                                                buildParamsInteraction(interObject, interaction.identityField, ref command);
                                                interaction.interSucess = dataTier.SavingMethods.AddRecord(ref command);
                                                command.Parameters.Clear();
                                            }
                                        }
                                        else
                                        {
                                            buildParamsInteraction(interaction.interObject, interaction.identityField, ref command);
                                            // Reads the SCOPE_IDENTITY() value; success needs a
                                            // positive identity.
                                            interaction.interInt = ReturnMethods.ReturnIntValue(ref command);
                                            if (interaction.interInt > 0)
                                                interaction.interSucess = true;

                                            command.Parameters.Clear();
                                        }
                                    }
                                }
                                else
                                {
                                    command.CommandText = interaction.query;
                                    interaction.interInt = ReturnMethods.ReturnIntValue(ref command);
                                    if (interaction.interInt > 0)
                                        interaction.interSucess = true;
                                }
                                break;
                            case enums.InteractionType.Update:
                                if (!hasQuery)
                                {
                                    if (interaction.interStoredProc)
                                    {
                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                        interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                        if (interaction.interBool)
                                            interaction.interSucess = true;
                                        command.Parameters.Clear();
                                    }
                                    else
                                    {
                                        if (interaction.interObjects.Count > 0)
                                        {
                                            foreach (var interObject in interaction.interObjects)
                                            {
                                                // Locates the identity property without regard to
                                                // case; the value "0" means a new row.
                                                foreach (PropertyInfo prop in interObject.GetType().GetProperties())
                                                {
                                                    if (prop.Name.ToLower() == interaction.identityField.ToLower())
                                                    {
                                                        string val = prop.GetValue(interObject, null).ToString();
                                                        if (val == "0")
                                                        {
                                                            command.CommandText = buildInsertInteraction(interaction, ref command);
                                                        }
                                                        else
                                                        {
                                                            // Changes the caller's whereClause, which stays
                                                            // changed after the call returns.
                                                            interaction.whereClause = interaction.identityField + " = @" + interaction.identityField;
                                                            command.CommandText = buildUpdateInteraction(interaction, ref command);
                                                        }
                                                        buildParamsInteraction(interObject, interaction.identityField, ref command);
                                                        // Binds the identity value only for updates, because
                                                        // the inserted columns leave the identity out.
                                                        if (val != "0")
                                                            command.Parameters.Add(new SqlParameter("@" + interaction.identityField, prop.GetValue(interObject, null)));
                                                        interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                                        if (interaction.interBool)
                                                            interaction.interSucess = true;
                                                        command.Parameters.Clear();
                                                        // Only the first matching property is handled, so
                                                        // each object runs one statement.
                                                        break;
                                                    }
                                                }
                                            }

                                        }
                                        else
                                        {
                                            // Uses the caller's whereClause unchanged; the
                                            // identity is not added as a parameter.
                                            command.CommandText = buildUpdateInteraction(interaction, ref command);
                                            buildParamsInteraction(interaction.interObject, interaction.identityField, ref command);
                                            interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                            if (interaction.interBool)
                                                interaction.interSucess = true;
                                            command.Parameters.Clear();
                                        }//count
                                    }//storedProc
                                }
                                else
                                {
                                    command.CommandText = interaction.query;
                                    interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                    if (interaction.interBool)
                                        interaction.interSucess = true;
                                }
                                break;
                            case enums.InteractionType.Delete:
                                if (!hasQuery)
                                {
                                    if (interaction.interStoredProc)
                                    {
                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                    }
                                    else
                                    {
                                        command.CommandText = buildDeleteInteraction(interaction);
                                    }//storedPRoc
                                }
                                else
                                    command.CommandText = interaction.query;

                                // One execution point shared by the procedure, raw-query and built
                                // routes.
                                interaction.interBool = dataTier.RemoveMethods.Delete(ref command);
                                if (interaction.interBool)
                                    interaction.interSucess = true;
                                break;
                            case enums.InteractionType.Verify:
                                if (!hasQuery)
                                {
                                    if (interaction.interStoredProc)
                                    {
                                        command.CommandType = CommandType.StoredProcedure;
                                        buildParametersOnCommand(interaction, ref command);
                                        command.CommandText = interaction.interStoredProcName;
                                    }
                                    else
                                    {
                                        command.CommandText = buildVerifyInteraction(interaction);
                                    }
                                }
                                else
                                    command.CommandText = interaction.query;

                                // interBool carries the existence result; interSucess only means
                                // no exception occurred.
                                interaction.interBool = dataTier.ReturnMethods.RecordExists(ref command);
                                interaction.interSucess = true;
                                break;
                            case enums.InteractionType.SelectDistinct:
                                if (!hasQuery)
                                    command.CommandText = buildSelectDistinctInteraction(interaction);
                                else
                                    command.CommandText = interaction.query;

                                // Converts to a list every time and keeps the rows in interSet.
                                interaction.interSet = ReturnMethods.ReturnDataSet(ref command);
                                interaction.interList = utils.ConvertDataTableToList(interaction.interSet.Tables[0], interaction.interType);
                                interaction.interSucess = true;
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back only when a transaction was actually opened on the command.
                    if (isTransactional && command.Transaction != null)
                        command.Transaction.Rollback();

                    CommandMethods.CompleteSQLCommand(ref command);
                    // The message is appended to the caller's own object, because interaction is
                    // the same reference.
                    interaction.interExceptions.Add(ex.Message);
                    interaction.interSucess = false;
                }
                finally
                {
                    // Ends the command according to how it was opened.
                    if (isTransactional)
                        TransactionalMethods.CompleteSQLTransaction(ref command);
                    else
                        CommandMethods.CompleteSQLCommand(ref command);
                }
                // Returns the same reference that was passed in.
                return interaction;
            }


            #endregion

            #region BuildStatements

            /// <summary>
            /// Turns interStoredProcParams into SqlParameters named "@" + paramDisplayName,
            /// choosing the form by runtime type. Null becomes DBNull, byte[] becomes an Image
            /// parameter, DateTime goes through utils.fixDate, a string is passed as-is or through
            /// formatSqlString, and anything else is passed unchanged. The existing parameters are
            /// cleared first.
            /// </summary>
            private void buildParametersOnCommand(oInteraction interaction, ref SqlCommand command)
            {
                try
                {
                    List<SqlParameter> sqlParams = new List<SqlParameter>();
                    foreach (oDynamicParam param in interaction.interStoredProcParams)
                    {//param will only have a param.paramObject
                        // Checked first because calling GetType on a null value would throw.
                        if (param.paramObject == null)
                            sqlParams.Add(new SqlParameter("@" + param.paramDisplayName, DBNull.Value));
                        else if (param.paramObject.GetType() == typeof(byte[]))
                        {//we havea file, not a byte string

                            // An Image parameter whose size is the array length, so binary data is
                            // sent as a block and not as text.
                            sqlParams.Add(new SqlParameter("@" + param.paramDisplayName, SqlDbType.Image, ((byte[])param.paramObject).Length,ParameterDirection.Input,false,0,0,null,DataRowVersion.Current,param.paramObject));
                        }
                        else if (param.paramObject.GetType() == typeof(DateTime))
                        {
                            // Dates are passed through utils.fixDate before binding.
                            sqlParams.Add(new SqlParameter("@" + param.paramDisplayName, utils.fixDate(param.paramObject)));
                        }
                        else if (param.paramObject.GetType() == typeof(string))
                        {//we have a string, if it is not a stored proc than format the string, else jsut continue
                            // The string form depends on the interaction: stored procedures get
                            // the raw text, and other commands get it through
                            // utils.formatSqlString.
                            if (interaction.interStoredProc)
                            {
                                sqlParams.Add(new SqlParameter("@" + param.paramDisplayName, param.paramObject.ToString()));
                            }
                            else
                            {
                                sqlParams.Add(new SqlParameter("@" + param.paramDisplayName, utils.formatSqlString((string)param.paramObject)));
                            }
                        }
                        else
                        {
                            sqlParams.Add(new SqlParameter("@" + param.paramDisplayName, param.paramObject));
                        }
                    }
                    // Clearing before AddRange replaces any earlier parameters, so callers must
                    // add extra ones such as @Query afterwards.
                    command.Parameters.Clear();
                    command.Parameters.AddRange(sqlParams.ToArray());
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Builds a SELECT * for the table derived from interType, adding TOP, WHERE and ORDER
            /// BY only when they are set. Example: oItem, limit 10, where "Status = 1", order "Id"
            /// gives "SELECT  TOP 10  * FROM Item WHERE Status = 1 Order BY Id". The whereClause
            /// and orderClause are appended word for word.
            /// </summary>
            private string buildSelectInteraction(oInteraction interaction, ref SqlCommand command)
            {
                string ssql = string.Empty;
                string objectName = null;
                // The table name is the type name with its first character removed, for example
                // oItem becomes Item.
                if (_tblPrefix == string.Empty)
                    objectName = interaction.interType.Name.Remove(0, 1);
                else
                    objectName = _tblPrefix + interaction.interType.Name.Remove(0, 1);
                    
                
                DataTable subQueries = new DataTable();
                try
                {
                    if (interaction.includeDynamics)
                        subQueries = constructor.GetTables().Tables[0];

                    ssql += "SELECT  ";

                    // A limit of 0 or less adds no TOP, so every matching row is returned.
                    if (interaction.interRecordLimit > 0)
                        ssql += "TOP " + interaction.interRecordLimit + " ";

                    // Always selects every column, so the list conversion maps columns to
                    // interType properties by name.
                    ssql = ssql + " * FROM " + objectName + " ";


                    if (interaction.whereClause != string.Empty)
                        ssql = ssql + "WHERE " + interaction.whereClause + " ";

                    // No space follows orderClause; it is the last part of the text.
                    if (interaction.orderClause != string.Empty)
                        ssql = ssql + "Order BY " + interaction.orderClause;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return ssql;
            }

            private string buildInsertInteraction(oInteraction interaction, ref SqlCommand command)
            {
                string ssql = string.Empty;
                string objectName = null;
                if (_tblPrefix == string.Empty)
                    objectName = interaction.interType.Name.Remove(0, 1);
                else
                    objectName = _tblPrefix + interaction.interType.Name.Remove(0, 1);
                
                Type _type = interaction.interType;

                PropertyInfo[] _typeProperties = _type.GetProperties();
                // The table's columns are read through the passed command; each entry is an oTable
                // whose fieldName is matched against the property names.
                ArrayList tableFields = constructor.GetTableFields(objectName, ref command,false);

                
                // Sorts by MetadataToken so the column order does not depend on the order
                // GetProperties returns. Both loops below walk the same sorted array, so the
                // column list and the VALUES list line up.
                Array.Sort(_typeProperties, new DeclarationOrderComparator());
                try
                {
                    //build SQL text
                    ssql = ssql + "INSERT INTO " + objectName + " ";
                    ssql += "(";

                    foreach (PropertyInfo p in _typeProperties)
                    {
                        foreach (oTable field in tableFields)
                        {
                            if (field.fieldName.ToLower() == p.Name.ToLower())
                            {
                                // The identity column is left out because the database assigns it,
                                // and its value is read back through SCOPE_IDENTITY().
                                if(p.Name.ToLower() !=interaction.identityField.ToLower())//ignore the indenity field, handled on the stored proc side
                                    ssql = ssql + "[" + p.Name + "], ";
                                break;
                            }
                        }
                    }
                    // Removes the comma of the trailing ", " and leaves the space. If no column
                    // matched, it removes the space before "(" instead, and the column list comes
                    // out empty.
                    ssql = ssql.Remove(ssql.Length - 2, 1);
                    ssql += ") ";

                    // Parameter names use the property name exactly, matching the @Name parameters
                    // that buildParamsInteraction creates.
                    ssql += "VALUES (";
                    foreach (PropertyInfo p in _typeProperties)
                    {
                        foreach (oTable field in tableFields)
                        {
                            if (field.fieldName.ToLower() == p.Name.ToLower())
                            {
                                if (p.Name.ToLower() != interaction.identityField.ToLower())
                                    ssql = ssql + "@" + p.Name + ", ";
                                break;
                            }
                        }
                    }
                    // Same trailing-comma removal as for the column list.
                    ssql = ssql.Remove(ssql.Length -2,1);
                    ssql += ") ";
                    // Lets ReturnIntValue read the new identity as the command's result.
                    ssql += "SELECT SCOPE_IDENTITY() AS Value ";
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return ssql;
            }

            private string buildUpdateInteraction(oInteraction interaction, ref SqlCommand command)
            {
                string ssql = string.Empty;
                string objectName = null;
                if (_tblPrefix == string.Empty)
                    objectName = interaction.interType.Name.Remove(0, 1);
                else
                    objectName = _tblPrefix + interaction.interType.Name.Remove(0, 1);
                
                // Only matched columns appear in SET. buildParamsInteraction may still bind
                // properties with no matching column, and the text never refers to them.
                ArrayList tableFields = constructor.GetTableFields(objectName, ref command,false);

                try
                {
                    //build SQL text
                    ssql = ssql + "UPDATE " + objectName + " ";
                    ssql += "SET";

                    foreach (PropertyInfo p in interaction.interType.GetProperties())
                    {
                        foreach (oTable field in tableFields)
                        {
                            if (field.fieldName.ToLower() == p.Name.ToLower())
                            {
                                //skip the identity field and the recordid field
                                if (p.Name.ToLower() != interaction.identityField.ToLower() && p.Name.ToLower() != "recordid")
                                        ssql = ssql + "[" + p.Name + "] = @" + p.Name + ", ";
                                break;
                            }
                        }
                    }
                    // Removing only the comma leaves a trailing space, so "WHERE" can be appended
                    // directly.
                    ssql = ssql.Remove(ssql.Length -2,1);

                    if (interaction.whereClause != string.Empty)
                        ssql = ssql + "WHERE " + interaction.whereClause;

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return ssql;
            }

            /// <summary>
            /// Selects the identity column from the derived table. WHERE is appended even when
            /// whereClause is empty, so callers must supply one.
            /// </summary>
            private string buildVerifyInteraction(oInteraction interaction)
            {
                string ssql = string.Empty;
                string objectName = null;
                if (_tblPrefix == string.Empty)
                    objectName = interaction.interType.Name.Remove(0, 1);
                else
                    objectName = _tblPrefix + interaction.interType.Name.Remove(0, 1);
             
                try
                {
                    //build SQL text
                    ssql = ssql + "Select " + interaction.identityField + " FROM " + objectName + " ";
                    ssql = ssql + "WHERE " + interaction.whereClause;

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return ssql;
            }

            /// <summary>
            /// Builds "DELETE FROM" for the derived table, followed by whereClause when it is not
            /// empty.
            /// </summary>
            private string buildDeleteInteraction(oInteraction interaction)
            {
                string ssql = string.Empty;
                string objectName = null;
                if (_tblPrefix == string.Empty)
                    objectName = interaction.interType.Name.Remove(0, 1);
                else
                    objectName = _tblPrefix + interaction.interType.Name.Remove(0, 1);

                try
                {
                    //build SQL text
                    ssql = ssql + "DELETE FROM " + objectName + " ";

                    if (interaction.whereClause != string.Empty)
                        ssql = ssql + "WHERE " + interaction.whereClause;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return ssql;
            }


            /// <summary>
            /// Puts interDistinct inside DISTINCT(...) as a column expression, then adds the
            /// optional WHERE and ORDER BY in the same way as buildSelectInteraction.
            /// </summary>
            private string buildSelectDistinctInteraction(oInteraction interaction)
            {
                string ssql = string.Empty;
                string objectName = null;
                if (_tblPrefix == string.Empty)
                    objectName = interaction.interType.Name.Remove(0, 1);
                else
                    objectName = _tblPrefix + interaction.interType.Name.Remove(0, 1);       
                try
                {
                    ssql = ssql + "SELECT DISTINCT(" + interaction.interDistinct + ") ";                     
                    ssql = ssql + "FROM " + objectName + " ";


                    if (interaction.whereClause != string.Empty)
                        ssql = ssql + "WHERE " + interaction.whereClause + " ";

                    if (interaction.orderClause != string.Empty)
                        ssql = ssql + "Order BY " + interaction.orderClause;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return ssql;
            }

            /// <summary>
            /// Adds an "@" + property name parameter for each public property of the object's
            /// runtime type, except the identity field and "recordid", compared without case.
            /// Parameters are added without clearing, so callers clear the collection after each
            /// execution.
            /// </summary>
            private void buildParamsInteraction(object interObject,string identityField,ref SqlCommand command)
            {
                try
                {
                    foreach (PropertyInfo p in interObject.GetType().GetProperties())
                    {
                        if (p.Name.ToLower() != identityField.ToLower() && p.Name.ToLower() !="recordid")
                        {
                            //the object's prop is a byte array, it is a file, we need to convert it from and object to a actual file
                            if (p.PropertyType == typeof(byte[]))
                            {
                                byte[] image = (byte[])p.GetValue(interObject, null);
                                // A null byte array is sent as DBNull with size 0; otherwise the
                                // size is the array length.
                                command.Parameters.Add(new SqlParameter("@" + p.Name,SqlDbType.Image,image?.Length ?? 0,ParameterDirection.Input,false,0,0,null,DataRowVersion.Current,(object)image ?? DBNull.Value));
                            }
                            else if(p.PropertyType==typeof(DateTime))
                                command.Parameters.Add(new SqlParameter("@" + p.Name, utils.fixDate(p.GetValue(interObject, null))));
                            else if (p.PropertyType == typeof(string))
                                    command.Parameters.Add(new SqlParameter("@" + p.Name, (object)p.GetValue(interObject, null)?.ToString() ?? DBNull.Value));
                            else
                                command.Parameters.Add(new SqlParameter("@" + p.Name, p.GetValue(interObject, null)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            

            /// <summary>
            /// Reads the SQL column of every evo_CustomSubQueries row whose objectName matches and
            /// returns those strings in row order. It replaces the command's text and adds a
            /// parameter without clearing, so the caller has to reset the command before using it
            /// again. Any exception is swallowed and the strings collected so far, possibly none,
            /// are returned.
            /// </summary>
            private List<string> CustomSubQueries(string objectName, ref SqlCommand command)
            {
                List<string> subQueryStrings = new List<string>();
                DataSet subQueries = new DataSet();
                try
                {
                    string ssql = "SELECT * FROM evo_CustomSubQueries WHERE objectName = @objectName ";
                    command.CommandText = ssql;
                    command.Parameters.Add(new SqlParameter("@objectName", (object)objectName ?? DBNull.Value));
                    subQueries = ReturnMethods.ReturnDataSet(ref command);
                    // Checks both the table count and the row count, so an empty result returns an
                    // empty list.
                    if (subQueries.Tables.Count > 0 && subQueries.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow subQuery in subQueries.Tables[0].Rows)
                        {
                            subQueryStrings.Add(subQuery["SQL"].ToString());
                        }
                    }
                }
                catch (Exception)
                { }
                return subQueryStrings;
            }

            

            #endregion

            #region "utility"
            /// <summary>
            /// Sorts PropertyInfo objects by ascending MetadataToken. The as casts leave a null for
            /// any other argument type, so only PropertyInfo arrays can be sorted with it.
            /// </summary>
            public class DeclarationOrderComparator : IComparer
            {
                int IComparer.Compare(object x, object y)
                {
                    PropertyInfo pix = x as PropertyInfo;
                    PropertyInfo piy = y as PropertyInfo;

                    // Equal tokens return 0, so comparing a property with itself gives 0.
                    if (pix.MetadataToken < piy.MetadataToken)
                        return -1;
                    else if (pix.MetadataToken > piy.MetadataToken)
                        return 1;
                    else
                        return 0;
                }
            }
            #endregion
    }
}

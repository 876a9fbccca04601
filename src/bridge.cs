/*
 * Generates and runs SQL Server statements for plain property-bag objects, and wraps ADO.NET
 * connection, command, reader and transaction handling in static helpers.
 * dataInteraction.HandleInteraction reads an oInteraction and picks a statement builder by
 * interactionType unless a raw query is supplied. It binds one parameter per property through
 * buildParamsInteraction and hands the command to a dataTier helper. Results and error messages
 * are written back onto the same oInteraction. Table names come from the type name with its first
 * character dropped, plus the constructor's prefix, and column lists come from the type's public
 * properties. Every dataTier executor opens the connection if it is closed but leaves closing to
 * the caller, usually CompleteSQLCommand or CompleteSQLTransaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace framework_library
{
    /// <summary>
    /// Holds only the table prefix. Each call builds its SQL from the oInteraction passed in, so
    /// one instance can serve many entity types.
    /// </summary>
    public class dataInteraction
    {
        #region **commons**
        /// <summary>
        /// Prepended verbatim to every generated table name: with prefix "tbl" and interType
        /// oDispatch the table is "tblDispatch".
        /// </summary>
        private string _tblPrefix = string.Empty;
        public dataInteraction(string tablePrefix)
        {
            _tblPrefix = tablePrefix;
        }
        #endregion **commons**

        /// <summary>
        /// Reports through the ref argument rather than a return value or exception. Any exception,
        /// including those rethrown by the builders, is caught, its message is appended to
        /// interExceptions, and interSucess is set to false. key names the connection string handed
        /// to BeginSQLCommand. An interactionType with no matching case runs no statement.
        /// </summary>
        public void HandleInteraction(ref oInteraction interaction, string key = "conn")
        {
            // Placeholder so the finally block always has a non-null command. If BeginSQLCommand
            // throws, this connectionless command reaches CompleteSQLCommand, which skips the
            // close.
            SqlCommand command = new SqlCommand();
            bool hasQuery = false;
            try
            {
                // A query of only whitespace counts as absent, so the builders are used. A null
                // query throws here and is reported through interExceptions.
                if (interaction.query.Trim() != string.Empty) hasQuery = true;
                command = dataTier.CommandMethods.BeginSQLCommand(key);
                switch (interaction.interactionType)
                {
                    case enums.InteractionType.Select:
                        if (!hasQuery) command.CommandText = buildSelectInteraction(interaction);
                        else command.CommandText = interaction.query;
                        // Only the first table is converted into interList, while interSet keeps
                        // every result set the command returned.
                        interaction.interSet = dataTier.ReturnMethods.ReturnDataSet(ref command);
                        interaction.interList = utils.ConvertDataTableToList(interaction.interSet.Tables[0], interaction.interType);
                        interaction.interSucess = true;
                        break;
                    case enums.InteractionType.Insert:
                        // With no raw query, interObjects takes priority over interObject. A
                        // non-empty list inserts each item with the same INSERT text, and
                        // AddRecord discards the SCOPE_IDENTITY result.
                        if (!hasQuery)
                        {
                            command.CommandText = buildInsertInteraction(interaction);
                            if (interaction.interObjects.Count > 0)
                            {
                                foreach (object _object in interaction.interObjects)
                                {
                                    buildParamsInteraction(_object, interaction.identityField, ref command);
                                    // interSucess reflects the last item processed. An exception
                                    // on a later item stops the loop, so earlier items are already
                                    // written when the catch reports failure.
                                    interaction.interSucess = dataTier.SavingMethods.AddRecord(ref command);
                                    // Cleared after each item because the next item binds the same
                                    // @names again.
                                    command.Parameters.Clear();
                                }
                            }
                            else
                            {
                                // A single insert reads the identity selected at the end of the
                                // generated text. For example, a new row with identity 42 sets
                                // interInt to 42 and interSucess to true.
                                buildParamsInteraction(interaction.interObject, interaction.identityField, ref command);
                                interaction.interInt = dataTier.ReturnMethods.ReturnIntValue(ref command);
                                if (interaction.interInt > 0) interaction.interSucess = true;
                                command.Parameters.Clear();
                            }
                        }
                        else
                        {
                            // A raw insert query must itself return a positive integer in its
                            // first column for interSucess to be set. A query returning no rows
                            // leaves interInt at 0.
                            command.CommandText = interaction.query;
                            interaction.interInt = dataTier.ReturnMethods.ReturnIntValue(ref command);
                            if (interaction.interInt > 0) interaction.interSucess = true;
                        }
                        break;
                    case enums.InteractionType.Update:
                        if (!hasQuery)
                        {
                            // Same list-over-single rule as Insert. UpdateRecord only returns true
                            // or throws, so interSucess becomes true once any statement runs.
                            command.CommandText = buildUpdateInteraction(interaction);
                            if (interaction.interObjects.Count > 0)
                            {
                                foreach (object _object in interaction.interObjects)
                                {
                                    buildParamsInteraction(_object, interaction.identityField, ref command);
                                    interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                    if (interaction.interBool) interaction.interSucess = true;
                                    command.Parameters.Clear();
                                }
                            }
                            else
                            {
                                buildParamsInteraction(interaction.interObject, interaction.identityField, ref command);
                                interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                                if (interaction.interBool) interaction.interSucess = true;
                                command.Parameters.Clear();
                            }
                        }
                        else
                        {
                            command.CommandText = interaction.query;
                            interaction.interBool = dataTier.SavingMethods.UpdateRecord(ref command);
                            if (interaction.interBool) interaction.interSucess = true;
                        }
                        break;
                    case enums.InteractionType.Delete:
                        // With an empty whereClause the generated DELETE has no WHERE and removes
                        // every row in the table.
                        if (!hasQuery) command.CommandText = buildDeleteInteraction(interaction);
                        else command.CommandText = interaction.query;
                        interaction.interBool = dataTier.RemoveMethods.Delete(ref command);
                        if (interaction.interBool) interaction.interSucess = true;
                        break;
                    // Verify reports only through interBool, which is true when the query returns
                    // any row. It never sets interSucess to true, though a failure still sets it
                    // to false and records the message.
                    case enums.InteractionType.Verify:
                        if (!hasQuery) command.CommandText = buildVerifyInteraction(interaction);
                        else command.CommandText = interaction.query;
                        interaction.interBool = dataTier.ReturnMethods.RecordExists(ref command);
                        break;
                    case enums.InteractionType.SelectDistinct:
                        // Same result handling as Select, with the builder producing a DISTINCT
                        // query over interDistinct.
                        if (!hasQuery) command.CommandText = buildSelectDistinctInteraction(interaction);
                        else command.CommandText = interaction.query;
                        interaction.interSet = dataTier.ReturnMethods.ReturnDataSet(ref command);
                        interaction.interList = utils.ConvertDataTableToList(interaction.interSet.Tables[0], interaction.interType);
                        interaction.interSucess = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                interaction.interExceptions.Add(ex.Message);
                interaction.interSucess = false;
            }
            finally
            {
                // Runs on success and failure alike, so the connection opened by BeginSQLCommand
                // is closed and the command disposed even after a caught exception.
                dataTier.CommandMethods.CompleteSQLCommand(ref command);
            }


        }

        /// <summary>
        /// Builds SELECT [p1], [p2] FROM table, optionally followed by WHERE and Order BY, using
        /// interType's public properties in reflection order. whereClause and orderClause are
        /// inserted as raw text without their keywords, which this method adds.
        /// </summary>
        private string buildSelectInteraction(oInteraction interaction)
        {
            //declare variables
            string query = string.Empty;
            // Name.Remove(0, 1) drops the first character of the type name, so oAge with an empty
            // prefix maps to table Age.
            string table = _tblPrefix + interaction.interType.Name.Remove(0, 1);

            try
            {
                //build select
                query += "SELECT ";
                foreach (PropertyInfo prop in interaction.interType.GetProperties())
                {
                    query += "[" + prop.Name + "], ";
                }
                // Removes the trailing comma but keeps the trailing space, so "SELECT [a], [b], "
                // becomes "SELECT [a], [b] " and FROM follows after a space.
                query = query.Remove(query.Length - 2, 1);

                //build from
                query += "FROM " + table + " ";

                //build where
                if (interaction.whereClause != string.Empty)
                    query += "WHERE " + interaction.whereClause + " ";

                //build orderby
                if (interaction.orderClause != string.Empty)
                    query += "Order BY " + interaction.orderClause;

            }
            catch (Exception ex)
            {
                // Logs through exception.HandleException with the userId read from the current
                // HTTP session, then rethrows so HandleInteraction records the failure.
                exception.HandleException("bridge",
                                                MethodBase.GetCurrentMethod().Name,
                                                ex,
                                                System.Web.HttpContext.Current.Session["userId"],
                                                true);
                throw ex;
            }
            return query;
        }

        private string buildInsertInteraction(oInteraction interaction)
        {
            //declare variables
            string query = string.Empty;
            string table = _tblPrefix + interaction.interType.Name.Remove(0, 1);
            // Fetched once so the column list and the VALUES list enumerate the same properties in
            // the same order.
            PropertyInfo[] properties = interaction.interType.GetProperties();

            try
            {
                //build insert
                query += "INSERT INTO " + table + " ";

                //build insert fields
                query += "(";
                foreach (PropertyInfo prop in properties)
                {
                    // The identity column is skipped case-insensitively, matching
                    // buildParamsInteraction. So when interObject is of interType, every @name
                    // here has a bound parameter.
                    if (prop.Name.ToLower() != interaction.identityField.ToLower())
                        query += "[" + prop.Name + "], ";
                }
                // Strips the last comma, leaving a space before the closing parenthesis, as in
                // "([a], [b] )".
                query = query.Remove(query.Length - 2, 1);
                query += ") ";

                //build insert values
                query += "VALUES (";
                foreach (PropertyInfo prop in properties)
                {
                    if (prop.Name.ToLower() != interaction.identityField.ToLower())
                        query += "@" + prop.Name + ", ";
                }
                query = query.Remove(query.Length - 2, 1);
                query += ") ";

                //build select the identity this insert made
                query += "SELECT SCOPE_IDENTITY() AS Value ";

            }
            catch (Exception ex)
            {
                exception.HandleException("bridge",
                                                MethodBase.GetCurrentMethod().Name,
                                                ex,
                                                System.Web.HttpContext.Current.Session["userId"],
                                                true);
                throw ex;
            }
            return query;
        }

        private string buildUpdateInteraction(oInteraction interaction)
        {
            //declare variables
            string query = string.Empty;
            string table = _tblPrefix + interaction.interType.Name.Remove(0, 1);

            try
            {
                //build update
                query += "UPDATE " + table + " ";

                //build set
                query += "SET";
                foreach (PropertyInfo prop in interaction.interType.GetProperties())
                {
                    if (prop.Name.ToLower() != interaction.identityField.ToLower())
                        query += "[" + prop.Name + "] = @" + prop.Name + ", ";
                }
                // Drops the final comma so the last assignment is followed by a space before
                // WHERE.
                query = query.Remove(query.Length - 2, 1);

                //build where
                if (interaction.whereClause != string.Empty)
                    query += "WHERE " + interaction.whereClause;

            }
            catch (Exception ex)
            {
                exception.HandleException("bridge",
                                                MethodBase.GetCurrentMethod().Name,
                                                ex,
                                                System.Web.HttpContext.Current.Session["userId"],
                                                true);
                throw ex;
            }
            return query;
        }

        /// <summary>
        /// Selects only identityField. Unlike the other builders, WHERE is always added here, so a
        /// whereClause is required.
        /// </summary>
        private string buildVerifyInteraction(oInteraction interaction)
        {
            //declare variables
            string query = string.Empty;
            string table = _tblPrefix + interaction.interType.Name.Remove(0, 1);

            try
            {
                //build select
                query += "Select " + interaction.identityField + " FROM " + table + " ";

                //build where
                query += "WHERE " + interaction.whereClause;
            }
            catch (Exception ex)
            {
                exception.HandleException("bridge",
                                                MethodBase.GetCurrentMethod().Name,
                                                ex,
                                                System.Web.HttpContext.Current.Session["userId"],
                                                true);
                throw ex;
            }
            return query;
        }

        /// <summary>
        /// Emits DELETE FROM table with whereClause appended only when it is non-empty.
        /// </summary>
        private string buildDeleteInteraction(oInteraction interaction)
        {
            //declare variables
            string query = string.Empty;
            string table = _tblPrefix + interaction.interType.Name.Remove(0, 1);

            try
            {
                //build delete
                query += "DELETE FROM " + table + " ";

                //build where
                if (interaction.whereClause != string.Empty)
                    query += "WHERE " + interaction.whereClause;

            }
            catch (Exception ex)
            {
                exception.HandleException("bridge",
                                                MethodBase.GetCurrentMethod().Name,
                                                ex,
                                                System.Web.HttpContext.Current.Session["userId"],
                                                true);
                throw ex;
            }
            return query;
        }

        /// <summary>
        /// interDistinct is placed inside DISTINCT( ) as raw text, so it may be one column or an
        /// expression. No property list is used here.
        /// </summary>
        private string buildSelectDistinctInteraction(oInteraction interaction)
        {
            //declare variables
            string query = string.Empty;
            string table = _tblPrefix + interaction.interType.Name.Remove(0, 1);

            try
            {
                //build select
                query += "SELECT DISTINCT(" + interaction.interDistinct + ") ";

                //build from
                query += "FROM " + table + " ";

                //build where
                if (interaction.whereClause != string.Empty)
                    query += "WHERE " + interaction.whereClause + " ";

                //build orderby
                if (interaction.orderClause != string.Empty)
                    query += "Order BY " + interaction.orderClause;

            }
            catch (Exception ex)
            {
                exception.HandleException("bridge",
                                                MethodBase.GetCurrentMethod().Name,
                                                ex,
                                                System.Web.HttpContext.Current.Session["userId"],
                                                true);
                throw ex;
            }
            return query;
        }

        /// <summary>
        /// Adds one parameter per public property except identityField, named @ plus the property
        /// name to match the builder placeholders. byte[] values go as Image sized to the array
        /// length, or with size 0 and DBNull when null. DateTime values pass through utils.fixDate.
        /// Strings pass through utils.formatSqlString, and a null result is sent as DBNull. Any
        /// other property goes in as its boxed value.
        /// </summary>
        private void buildParamsInteraction(object interObject, string identityField, ref SqlCommand command)
        {
            try
            {
                // Uses the object's own runtime type, not interType, so the object must expose the
                // same properties for the placeholders to line up.
                foreach (PropertyInfo prop in interObject.GetType().GetProperties())
                {
                    if (prop.Name.ToLower() != identityField.ToLower())
                    {
                        if (prop.PropertyType == typeof(byte[]))
                        {
                            byte[] _bytes = (byte[])prop.GetValue(interObject, null);
                            command.Parameters.Add(new SqlParameter("@" + prop.Name, SqlDbType.Image, _bytes?.Length ?? 0, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, (object)_bytes ?? DBNull.Value));
                        }
                        else if (prop.PropertyType == typeof(DateTime))
                            command.Parameters.Add(new SqlParameter("@" + prop.Name, utils.fixDate(prop.GetValue(interObject, null))));
                        else if (prop.PropertyType == typeof(string))
                            command.Parameters.Add(new SqlParameter("@" + prop.Name, (object)utils.formatSqlString(prop.GetValue(interObject, null)?.ToString()) ?? DBNull.Value));
                        else
                            command.Parameters.Add(new SqlParameter("@" + prop.Name, prop.GetValue(interObject, null)));
                    }
                }
            }
            catch (Exception ex)
            {
                exception.HandleException("bridge",
                                                MethodBase.GetCurrentMethod().Name,
                                                ex,
                                                System.Web.HttpContext.Current.Session["userId"],
                                                true);
                throw ex;
            }
        }
    }



    /// <summary>
    /// Groups static helpers by purpose. The nested classes hold no fields, so their public
    /// constructors are not needed to call them.
    /// </summary>
    public class dataTier
    {

        #region **commons**
        public dataTier()
        {
        }
        #endregion **commons**

        #region **return**
        public class ReturnMethods
        {
            public ReturnMethods()
            {
            }

            /// <summary>
            /// Overwrites command.CommandText with SELECT COUNT(fieldName) ... WHERE strWhere, so
            /// strWhere must be a condition. COUNT of a column skips NULLs, and GetInt32 matches
            /// COUNT's int result. Returns 0 if no row is read.
            /// </summary>
            public static int ReturnRecordCount(ref SqlCommand command, string tableName, string fieldName, string strWhere)
            {
                //build the view query
                command.CommandText = "SELECT COUNT (" + fieldName + ") AS RecordCount FROM " + tableName + " WHERE " + strWhere;
                SqlDataReader active;
                int returnValue = 0;

                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                //create the reader and fill it
                active = command.ExecuteReader();
            
                //handle returned database records
                if (active.Read())
                {
                    //set the return value
                    returnValue = active.GetInt32(0);
                }

                //close the data reader
                active.Close();
                // The reader is closed before returning so the still-open connection can run the
                // next command.
                active.Dispose();


                return returnValue;
            }

            /// <summary>
            /// Parses the text of the first column of the first row, so SCOPE_IDENTITY's numeric 42
            /// prints as "42" and parses to 42. No row gives 0. A NULL value prints as an empty
            /// string, which int.Parse rejects with an exception.
            /// </summary>
            public static int ReturnIntValue(ref SqlCommand command)
            {               
                SqlDataReader active;
                int returnValue = 0;

                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                //create the reader and fill it
                active = command.ExecuteReader();

                //handle returned database records
                if (active.Read())
                {
                    //set the return value
                    returnValue = int.Parse(active[0].ToString());
                }

                //close the data reader
                active.Close();
                active.Dispose();


                return returnValue;
            }

            /// <summary>
            /// Converts the first column of the first row with Convert.ToInt32, so a bit true
            /// becomes 1 and false becomes 0. NULL or no row gives 0.
            /// </summary>
            public static int ReturnBitValue(ref SqlCommand command)
            {
                SqlDataReader active;
                int returnValue = 0;

                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                //create the reader and fill it
                active = command.ExecuteReader();

                //handle returned database records
                if (active.Read())
                {
                    //set the return value
                    if (!active.IsDBNull(0)) returnValue = Convert.ToInt32(active[0]);
                }

                //close the data reader
                active.Close();
                active.Dispose();


                return returnValue;
            }

            /// <summary>
            /// Returns the first column of the first row, or an empty string when there is no row.
            /// GetString throws on NULL and on non-string columns.
            /// </summary>
            public static string ReturnStringValue(ref SqlCommand command)
            {
                SqlDataReader active;
                string returnValue = string.Empty;

                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                //create the reader and fill it
                active = command.ExecuteReader();

                //handle returned database records
                if (active.Read())
                {
                    //set the return value
                    returnValue = active.GetString(0);
                }

                //close the data reader
                active.Close();
                active.Dispose();


                return returnValue;
            }

            /// <summary>
            /// Fills a new DataSet with every result set the command returns. Because the
            /// connection is opened first, Fill leaves it open for the caller to close.
            /// </summary>
            public static DataSet ReturnDataSet(ref SqlCommand command)
            {
                DataSet active = new DataSet();
                SqlDataAdapter _adapter = new SqlDataAdapter();

                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                _adapter.SelectCommand = command;
                _adapter.Fill(active);

                _adapter.Dispose();

                return active;
            }

            /// <summary>
            /// Returns an open reader that the caller owns and must close. The connection stays
            /// open until the caller completes the command.
            /// </summary>
            public static SqlDataReader ReturnDataReader(ref SqlCommand command)
            {
                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                //create the reader and fill it
                SqlDataReader active = command.ExecuteReader();

                return active;
            }

            /// <summary>
            /// True when the command yields at least one row. Only HasRows is checked, so no row is
            /// read, and the reader is closed so the connection can be reused.
            /// </summary>
            public static bool RecordExists(ref SqlCommand command)
            {
                SqlDataReader active;
                bool returnValue = false;

                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                //create active and fill it
                active = command.ExecuteReader();

                //check if it has rows
                if (active.HasRows)
                {
                    returnValue = true;
                }

                //close the data reader
                active.Close();

                return returnValue;
            }

            /// <summary>
            /// Returns true whenever the command executes. A failing command throws out of this
            /// method, so false is never returned.
            /// </summary>
            public static bool TestQuery(ref SqlCommand command)
            {
                SqlDataReader active;
                bool returnValue = false;

                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                //create active and fill it
                active = command.ExecuteReader();

                //close the active
                active.Close();
                returnValue = true;

                return returnValue;
            }

            /// <summary>
            /// Builds but does not open a connection from the string ConfigResolver returns for
            /// key. Opening and disposal belong to the caller.
            /// </summary>
            public static SqlConnection Connection(string key)
            {
                //get connection string from config file
                string connectionString = ConfigResolver.GetConnectionString(key);

                //begin the connection
                SqlConnection cnn = new SqlConnection(connectionString);
                return cnn;
            }
        }
        #endregion

        #region **transaction**
        /// <summary>
        /// Begin methods return a command already bound to an open connection and a new
        /// transaction. CompleteSQLTransaction commits it and tears both down.
        /// </summary>
        public class TransactionalMethods
        {
            #region commons
            public TransactionalMethods()
            {
            }
            #endregion commons

            #region transaction methods
            /// <summary>
            /// Same as BeginSQLTransaction("conn"). The first SqlCommand is replaced by
            /// CreateCommand, and Transaction is set because SqlClient requires commands on a
            /// connection with a pending local transaction to carry it.
            /// </summary>
            public static SqlCommand BeginSQLTransaction()
            {
                SqlCommand command = new SqlCommand();
                SqlConnection cnn = ReturnMethods.Connection("conn");
                cnn.Open();
                command = cnn.CreateCommand();
                command.Connection = cnn;
                command.Transaction = cnn.BeginTransaction();
                return command;
            }
            
            public static SqlCommand BeginSQLTransaction(string key)
            {
                SqlCommand command = new SqlCommand();
                SqlConnection cnn = ReturnMethods.Connection(key);
                cnn.Open();
                command = cnn.CreateCommand();
                command.Connection = cnn;
                command.Transaction = cnn.BeginTransaction();
                return command;
            }

            /// <summary>
            /// Takes a full connection string rather than a configuration key.
            /// </summary>
            public static SqlCommand BeginDynamicSQLTransaction(string connectionString)
            {
                SqlCommand command = new SqlCommand();
                SqlConnection cnn = new SqlConnection(connectionString);
                cnn.Open();
                command = cnn.CreateCommand();
                command.Connection = cnn;
                command.Transaction = cnn.BeginTransaction();
                return command;
            }

            /// <summary>
            /// Commits whenever a transaction is attached. This method only commits, so to discard
            /// the work, roll back command.Transaction before calling it. The connection is closed
            /// and disposed only if open, then the command is disposed.
            /// </summary>
            public static void CompleteSQLTransaction(ref SqlCommand command)
            {
                if (command != null)
                {
                    if (command.Transaction != null)
                    {
                        command.Transaction.Commit();
                    }
                    if (command.Connection != null && command.Connection.State == ConnectionState.Open)
                    {
                        command.Connection.Close();
                        command.Connection.Dispose();
                    }
                    command.Dispose();
                }
            }
            #endregion transaction methods
        }
        #endregion transaction


        #region **command**
        /// <summary>
        /// Begin methods hand out a command with an open connection and no CommandText, each meant
        /// to be paired with CompleteSQLCommand.
        /// </summary>
        public class CommandMethods
        {
            #region commons
            public CommandMethods()
            {
            }
            #endregion commons

            #region commands
            public static SqlCommand BeginSQLCommand()
            {
                SqlCommand command = new SqlCommand();
                command.Connection = ReturnMethods.Connection("conn");
                command.Connection.Open();
                return command;
            }

            public static SqlCommand BeginSQLCommand(string key)
            {
                SqlCommand command = new SqlCommand();
                command.Connection = ReturnMethods.Connection(key);
                command.Connection.Open();
                return command;
            }

            public static SqlCommand BeginDynamicSQLCommand(string connectionString)
            {
                SqlCommand command = new SqlCommand();
                command.Connection = new SqlConnection(connectionString);
                command.Connection.Open();
                return command;
            }

            /// <summary>
            /// Tolerates a null command or connection. It closes an open connection but, unlike
            /// CompleteSQLTransaction, does not dispose the connection object.
            /// </summary>
            public static void CompleteSQLCommand(ref SqlCommand command)
            {
                if (command != null)
                {
                    if (command.Connection != null && command.Connection.State == ConnectionState.Open)
                    {
                        command.Connection.Close();
                    }
                    command.Dispose();
                }
            }
            #endregion commands
        }
        #endregion command




        #region **save**
        public class SavingMethods
        {
            #region commons
            public SavingMethods()
            {
            }
            #endregion commons

            #region save methods
            /// <summary>
            /// Executes the command and returns true. Failure surfaces only as an exception, so
            /// callers never see false.
            /// </summary>
            public static bool AddRecord(ref SqlCommand command)
            {
                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                command.ExecuteNonQuery();

                return true;
            }

            /// <summary>
            /// Same contract as AddRecord: true after execution, otherwise an exception.
            /// </summary>
            public static bool UpdateRecord(ref SqlCommand command)
            {
                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                command.ExecuteNonQuery();

                return true;
            }

            public static void ConvertDataSetToSql(ref SqlCommand command, DataSet Data, string TableName)
            {
                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                foreach (DataTable DtInfo in Data.Tables)
                {
                    List<string> header = new List<string>();
                    foreach (DataColumn dc in DtInfo.Columns)
                    {
                        header.Add(string.Format("[{0}]", dc.ColumnName));
                    }

                    foreach (DataRow row in DtInfo.Rows)
                    {
                        List<string> rowData = new List<string>();
                        // Cleared per row because each row rebinds @p0 onward.
                        command.Parameters.Clear();
                        int paramIndex = 0;
                        foreach (DataColumn dc in DtInfo.Columns)
                        {
                            string paramName = "@p" + paramIndex++;
                            // A CODE column is left-padded with zeros to four characters: "7"
                            // becomes "0007", "42" becomes "0042", and "123" becomes "0123". Empty
                            // values and values of four or more characters pass unchanged.
                            if (dc.ColumnName == "CODE")
                            {
                                string _s = row[dc].ToString();
                                if (_s.Length == 1)
                                {
                                    _s = "000" + _s;
                                }
                                else if (_s.Length == 2)
                                {
                                    _s = "00" + _s;
                                }
                                else if (_s.Length == 3)
                                {
                                    _s = "0" + _s;
                                }
                                command.Parameters.AddWithValue(paramName, _s);
                                rowData.Add(paramName);
                            }
                            else
                            {
                                // Every value is sent as its ToString text, so DBNull becomes an
                                // empty string.
                                command.Parameters.AddWithValue(paramName, row[dc].ToString());
                                rowData.Add(paramName);
                            }
                        }

                        // Column names are bracketed per column, while TableName is wrapped in
                        // brackets exactly as given.
                        command.CommandText = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", TableName, string.Join(", ", header.ToArray()), string.Join(", ", rowData.ToArray()));
                        command.ExecuteNonQuery();
                    }
                }
            }




            #endregion save methods
        }
        #endregion save

        #region **remove**
        public class RemoveMethods
        {
            #region commons
            public RemoveMethods()
            {
            }
            #endregion commons

            #region remove methods
            /// <summary>
            /// Runs any non-query command and, like AddRecord, returns true or throws.
            /// </summary>
            public static bool Delete(ref SqlCommand command)
            {
                //open the command
                if (command.Connection.State == ConnectionState.Closed) command.Connection.Open();

                command.ExecuteNonQuery();

                return true;
            }

            /// <summary>
            /// Replaces command.CommandText with TRUNCATE TABLE tableName and runs it through
            /// Delete, so it returns true or throws.
            /// </summary>
            public static bool ClearTable(ref SqlCommand command, string tableName)
            {
                bool returnValue = false;
                string query = "Truncate Table " + tableName;

                command.CommandText = query;
                returnValue = Delete(ref command);

                return returnValue;
            }
            #endregion remove methods
        }
        #endregion remove

    }
}

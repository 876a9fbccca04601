/*
 * Reads SQL Server catalog data: the names of user tables and, for a given table, its columns with
 * their type names and precision. GetTables and GetTableFields run SELECTs against sysobjects,
 * syscolumns and systypes through dataTier.ReturnMethods.ReturnDataSet. GetCustomFields instead
 * runs the ObjectCreatorProc stored procedure on a connection it opens itself. Column results are
 * handed to utils.ConvertDataTableToList with the oTable type and returned as ArrayLists.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace framework_library
{
    public class constructor
    {
        /// <summary>
        /// Get a list of tables from the database
        /// </summary>
        /// <returns>Dataset of tables</returns>
        public static DataSet GetTables()
        {
            string query = string.Empty;
            DataSet dsTables = new DataSet();
            SqlCommand command = new SqlCommand();

            try
            {
                // This overload owns its command: it gets it here and closes the connection and
                // disposes the command in the finally, unlike the overload that takes a command by
                // ref.
                command = dataTier.CommandMethods.BeginSQLCommand();

                query += "SELECT Name As tableName FROM sysobjects ";
                // type 'U' limits sysobjects to user tables, which are then ordered by name.
                query += "Where type = 'U' ";
                query += "ORDER BY name ";

                command.CommandText = query;

                dsTables = dataTier.ReturnMethods.ReturnDataSet(ref command);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // If BeginSQLCommand threw, command is still the plain SqlCommand created above
                // with no connection, hence the null-conditional close.
                command.Connection?.Close();
                command.Dispose();
            }

            return dsTables;
        }

        /// <summary>
        /// Get a list of tables from the database
        /// </summary>
        /// <returns>Dataset of tables</returns>
        public static DataSet GetTables(ref SqlCommand command)
        {
            string query = string.Empty;
            DataSet dsTables = new DataSet();

            try
            {
                query += "SELECT Name As tableName FROM sysobjects ";
                query += "Where type = 'U' ";
                query += "ORDER BY name ";

                // The caller's command is reused and its connection is left open for the caller to
                // close; only CommandText is replaced.
                command.CommandText = query;

                dsTables = dataTier.ReturnMethods.ReturnDataSet(ref command);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return dsTables;
        }

        /// <summary>
        /// Get the fields from the tableName
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="includeComputed">Include the computed columns?</param>
        /// <param name="command"></param>
        public static ArrayList GetTableFields(string tableName, ref SqlCommand command, bool includeComputed = false)
        {
            ArrayList oTables = new ArrayList();

            string query = string.Empty;
            DataSet dataSet = new DataSet();

            try
            {
                query += "SELECT o1.[name] As fieldName, o3.[name] As dataType, o1.prec As [dataLength]  ";
                query += "FROM [sysColumns] o1 ";
                query += "INNER JOIN [sysObjects] o2 ON o1.[id] = o2.[id] ";
                query += "INNER JOIN [sysTypes] o3 ON o1.[xtype] = o3.[xtype] ";
                // sysname shares its xtype with nvarchar, so excluding it keeps the join on xtype
                // from listing each nvarchar column twice.
                query += "WHERE o2.[name] = @tableName And o3.[name] <> 'sysname' ";
                // Computed columns are left out by default, using the iscomputed flag.
                if (!includeComputed) query += "AND o1.iscomputed <> 1 ";
                query += "ORDER BY o1.[name]";

                command.CommandText = query;
                // An existing @tableName parameter is removed first so the same command can be
                // passed in for several tables in turn; a null tableName is sent as an empty
                // string.
                if (command.Parameters.Contains("@tableName")) command.Parameters.RemoveAt("@tableName");
                command.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);

                dataSet = dataTier.ReturnMethods.ReturnDataSet(ref command);

                // Only the first result table is read and handed to utils.ConvertDataTableToList
                // with the oTable type.
                oTables = utils.ConvertDataTableToList(dataSet.Tables[0], typeof(oTable));
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return oTables;
        }

        /// <summary>
        /// Get the object fields
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static ArrayList GetCustomFields(string query)
        {
            ArrayList oTables = new ArrayList();

            DataSet dataSet = new DataSet();

            // The connection is opened before the try, so a failed open throws straight to the
            // caller without reaching the finally.
            SqlConnection connection = dataTier.ReturnMethods.Connection("conn");
            connection.Open();

            SqlCommand command = new SqlCommand("ObjectCreatorProc", connection);

            try
            {
                // The query text is passed to the ObjectCreatorProc stored procedure as @Query
                // instead of being run directly.
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@Query", query);

                SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(command);
                sqlDataAdapter.Fill(dataSet);
                sqlDataAdapter.Dispose();

                oTables = framework_library.utils.ConvertDataTableToList(dataSet.Tables[0], typeof(oTable));

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The command is disposed and the connection closed whether or not the fill
                // succeeds.
                command.Dispose();
                connection.Close();
            }

            return oTables;
        }
    }
}

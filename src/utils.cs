using System;
using System.Collections;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace framework_library
{
    public class utils
    {
        /// <summary>
        /// Convert each row of the table into a new object of the type, setting every public
        /// property from the column of the same name (ignoring case)
        /// </summary>
        /// <param name="table">rows to convert</param>
        /// <param name="type">type of the objects to create</param>
        /// <returns>ArrayList of objects of the type</returns>
        public static ArrayList ConvertDataTableToList(DataTable table, Type type)
        {
            ArrayList list = new ArrayList();
            PropertyInfo[] properties = type.GetProperties();

            foreach (DataRow row in table.Rows)
            {
                object item = Activator.CreateInstance(type);
                foreach (PropertyInfo prop in properties)
                {
                    // a DBNull value leaves the property's default
                    if (!prop.CanWrite || !table.Columns.Contains(prop.Name) || row[prop.Name] == DBNull.Value)
                        continue;

                    Type propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                    object value = row[prop.Name];
                    if (!propType.IsInstanceOfType(value))
                        value = Convert.ChangeType(value, propType);
                    prop.SetValue(item, value, null);
                }
                list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// Serialize a [Serializable] object into a byte array
        /// </summary>
        public static byte[] ObjectToByteArray(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deserialize a byte array made by ObjectToByteArray
        /// </summary>
        public static object ByteArrayToObject(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }

        /// <summary>
        /// The value for a SQL datetime parameter: a date that SQL's datetime can't hold becomes DBNull
        /// </summary>
        public static object fixDate(object value)
        {
            if (value == null || (DateTime)value < SqlDateTime.MinValue.Value)
                return DBNull.Value;
            return value;
        }

        /// <summary>
        /// The text for a string parameter; it goes into a SqlParameter, so it is only trimmed (null stays null)
        /// </summary>
        public static string formatSqlString(string value)
        {
            return value?.Trim();
        }

        /// <summary>
        /// Format a mobile number with the international prefix, e.g. 0821234567 with +27 becomes +27821234567
        /// </summary>
        public static string FormatMobile(string number, string prefix)
        {
            if (number.StartsWith(prefix))
                return number;
            if (number.StartsWith(prefix.TrimStart('+')))
                return "+" + number;
            if (number.StartsWith("0"))
                return prefix + number.Substring(1);
            return number;
        }
    }
}

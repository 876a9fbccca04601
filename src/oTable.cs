/*
 * Serializable description of one field: table name, field name, data type and a length defaulting
 * to 0.
 */
using System;

namespace framework_library
{
    [Serializable]
    public class oTable
    {
        private string _tableName = string.Empty;
        public string tableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        private string _fieldName = string.Empty;
        public string fieldName
        {
            get { return _fieldName; }
            set { _fieldName = value; }
        }

        /// <summary>
        /// A plain string rather than a System.Type, so its value is whatever text the filling code
        /// writes.
        /// </summary>
        private string _dataType = string.Empty;
        public string dataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        private int _dataLength = 0;
        public int dataLength
        {
            get { return _dataLength; }
            set { _dataLength = value; }
        }
    }
}

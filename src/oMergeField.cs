/*
 * Pairs a field code with its string value and an optional System.Type, which starts null while
 * both strings start empty. The class has no Serializable attribute.
 */
using System;

namespace framework_library
{
	public class oMergeField
	{
        private string _FieldCode = string.Empty;
        public string FieldCode
        {
            get { return _FieldCode; }
            set { _FieldCode = value; }
        }

        private string _FieldValue = string.Empty;
        public string FieldValue
        {
            get { return _FieldValue; }
            set { _FieldValue = value; }
        }

        private System.Type _FieldType = null;
        public System.Type FieldType
        {
            get { return _FieldType; }
            set { _FieldType = value; }
        }
	}
}

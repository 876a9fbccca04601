/*
 * Carries both the request and the results of one dataInteraction.HandleInteraction call, which
 * takes it by ref and writes flags, scalar results, data sets, lists and error messages back into
 * it. Collections and the DataSet start as empty instances and strings start empty. That lets the
 * handler test Count and compare with string.Empty without null checks, as long as callers do not
 * assign null.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

namespace framework_library
{
    [Serializable]
    public class oInteraction
    {
        /// <summary>
        /// Selects the branch in HandleInteraction. A value without a case there runs no statement.
        /// </summary>
        private enums.InteractionType _interactionType;
        public enums.InteractionType interactionType
        {
            get { return _interactionType; }
            set { _interactionType = value; }
        }

        /// <summary>
        /// Receives the identity from a single-object insert or the integer returned by a raw
        /// insert query.
        /// </summary>
        private int _interInt = 0;
        public int interInt
        {
            get { return _interInt; }
            set { _interInt = value; }
        }

        /// <summary>
        /// Result flag for Update, Delete and Verify. For Verify it is the only result, true when
        /// any row matches.
        /// </summary>
        private bool _interBool = false;
        public bool interBool
        {
            get { return _interBool; }
            set { _interBool = value; }
        }

        /// <summary>
        /// Set true on success by most branches and false by the catch. Verify never sets it true.
        /// </summary>
        private bool _interSucess = false;
        public bool interSucess
        {
            get { return _interSucess; }
            set { _interSucess = value; }
        }

        /// <summary>
        /// Property name, compared case-insensitively, excluded from insert and update columns and
        /// parameters and selected by Verify. Empty excludes nothing.
        /// </summary>
        private string _identityField = string.Empty;
        public string identityField
        {
            get { return _identityField; }
            set { _identityField = value; }
        }

        /// <summary>
        /// When not blank after Trim, replaces the generated SQL for every interaction type.
        /// </summary>
        private string _query = string.Empty;
        public string query
        {
            get { return _query; }
            set { _query = value; }
        }

        /// <summary>
        /// Raw condition text without the WHERE keyword. Empty omits the clause, except in Verify,
        /// which always emits WHERE.
        /// </summary>
        private string _whereClause = string.Empty;
        public string whereClause
        {
            get { return _whereClause; }
            set { _whereClause = value; }
        }

        private string _orderClause = string.Empty;
        public string orderClause
        {
            get { return _orderClause; }
            set { _orderClause = value; }
        }

        private string _interString = string.Empty;
        public string interString
        {
            get { return _interString; }
            set { _interString = value; }
        }

        /// <summary>
        /// Column or expression placed inside DISTINCT( ) for SelectDistinct.
        /// </summary>
        private string _interDistinct = string.Empty;
        public string interDistinct
        {
            get { return _interDistinct; }
            set { _interDistinct = value; }
        }

        private int _interRecordLimit = 0;
        public int interRecordLimit
        {
            get { return _interRecordLimit; }
            set { _interRecordLimit = value; }
        }

        /// <summary>
        /// Its public properties define the generated column lists, and its name minus the first
        /// character gives the table name. It is also passed to ConvertDataTableToList.
        /// </summary>
        private Type _interType;
        public Type interType
        {
            get { return _interType; }
            set { _interType = value; }
        }

        /// <summary>
        /// Bound only when interObjects is empty.
        /// </summary>
        private object _interObject;
        public object interObject
        {
            get { return _interObject; }
            set { _interObject = value; }
        }

        /// <summary>
        /// Starts as a one-element array, not an empty one.
        /// </summary>
        private byte[] _interBytes = new byte[1];
        public byte[] interBytes
        {
            get { return _interBytes; }
            set { _interBytes = value; }
        }

        private DataSet _interSet = new DataSet();
        public DataSet interSet
        {
            get { return _interSet; }
            set { _interSet = value; }
        }

        /// <summary>
        /// Filled from the first table of interSet after Select and SelectDistinct.
        /// </summary>
        private ArrayList _interList = new ArrayList();
        public ArrayList interList
        {
            get { return _interList; }
            set { _interList = value; }
        }

        /// <summary>
        /// A non-empty list makes Insert and Update run once per item instead of using interObject.
        /// </summary>
        private List<object> _interObjects = new List<object>();
        public List<object> interObjects
        {
            get { return _interObjects; }
            set { _interObjects = value; }
        }

        private List<string> _interStrings = new List<string>();
        public List<string> interStrings
        {
            get { return _interStrings; }
            set { _interStrings = value; }
        }

        private List<string> _interCustomSubQueries = new List<string>();
        public List<string> interCustomSubQueries
        {
            get { return _interCustomSubQueries; }
            set { _interCustomSubQueries = value; }
        }

        /// <summary>
        /// Receives the message of each exception caught by HandleInteraction. It is only appended
        /// to, so reusing an instance keeps earlier messages.
        /// </summary>
        private List<string> _interExceptions = new List<string>();
        public List<string> interExceptions
        {
            get { return _interExceptions; }
            set { _interExceptions = value; }
        }

        private bool _includeDynamics = false;
        public bool includeDynamics
        {
            get { return _includeDynamics; }
            set { _includeDynamics = value; }
        }

        private bool _interStoredProc = false;
        public bool interStoredProc
        {
            get { return _interStoredProc; }
            set { _interStoredProc = value; }
        }

        private bool _interStoredProcDynamicSelect = false;
        public bool interStoredProcDynamicSelect
        {
            get { return _interStoredProcDynamicSelect; }
            set { _interStoredProcDynamicSelect = value; }
        }

        /// <summary>
        /// Holds oDynamicParam entries, each pairing a display name with a value object.
        /// </summary>
        private List<oDynamicParam> _interStoredProcParams = new List<oDynamicParam>();
        public List<oDynamicParam> interStoredProcParams
        {
            get { return _interStoredProcParams; }
            set { _interStoredProcParams = value; }
        }

        private string _interStoredProcName = string.Empty;
        public string interStoredProcName
        {
            get { return _interStoredProcName; }
            set { _interStoredProcName = value; }
        }

    }
}

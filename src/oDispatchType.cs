/*
 * Serializable lookup entry pairing a numeric id with a dispatch type name that defaults to empty.
 */
using System;

namespace framework_library
{
    [Serializable]
    public class oDispatchType
    {
        private int _recId = 0;
        public int recId
        {
            get { return _recId; }
            set { _recId = value; }
        }

        private string _dispatchType = string.Empty;
        public string dispatchType
        {
            get { return _dispatchType; }
            set { _dispatchType = value; }
        }
    }
}

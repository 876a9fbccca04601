/*
 * Serializable lookup entry pairing a numeric id with a dispatch status name that defaults to
 * empty.
 */
using System;

namespace framework_library
{
    [Serializable]
    public class oDispatchStatus
    {
        private int _recId = 0;
        public int recId
        {
            get { return _recId; }
            set { _recId = value; }
        }

        private string _dispatchStatus = string.Empty;
        public string dispatchStatus
        {
            get { return _dispatchStatus; }
            set { _dispatchStatus = value; }
        }
    }
}

/*
 * Serializable pair of a display name and an untyped value that starts null. oInteraction keeps a
 * list of these in interStoredProcParams.
 */
using System;

namespace framework_library
{
    [Serializable]
    public class oDynamicParam
    {
        private string _paramDisplayName = string.Empty;
        public string paramDisplayName
        {
            get { return _paramDisplayName; }
            set { _paramDisplayName = value; }
        }

        private object _paramObject;
        public object paramObject
        {
            get { return _paramObject; }
            set { _paramObject = value; }
        }

    }
}

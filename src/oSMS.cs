/*
 * Serializable text message: a destination number kept as a string and a body, both defaulting to
 * empty.
 */
using System;

namespace framework_library
{
	[Serializable]
	public class oSMS
	{
        private string _Number = string.Empty;
        public string Number
        {
            get { return _Number; }
            set { _Number = value; }
        }

        private string _Body = string.Empty;
        public string Body
        {
            get { return _Body; }
            set { _Body = value; }
        }
	}
}

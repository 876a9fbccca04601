/*
 * Serializable email message holding subject, body, and from, to, cc and bcc addresses as single
 * strings, all defaulting to empty, plus a list of attachment strings.
 */
using System;
using System.Collections.Generic;

namespace framework_library
{
	[Serializable]
	public class oEmail
	{

        private string _Subject = string.Empty;
        public string Subject
        {
            get { return _Subject; }
            set { _Subject = value; }
        }

        private string _Body = string.Empty;
        public string Body
        {
            get { return _Body; }
            set { _Body = value; }
        }

        private string _fromAddress = string.Empty;
        public string fromAddress
        {
            get { return _fromAddress; }
            set { _fromAddress = value; }
        }

        private string _toAddress = string.Empty;
        public string toAddress
        {
            get { return _toAddress; }
            set { _toAddress = value; }
        }

        private string _ccAddress = string.Empty;
        public string ccAddress
        {
            get { return _ccAddress; }
            set { _ccAddress = value; }
        }

        private string _bccAddress = string.Empty;
        public string bccAddress
        {
            get { return _bccAddress; }
            set { _bccAddress = value; }
        }

        /// <summary>
        /// Starts as an empty list, so entries can be added without a null check unless the setter
        /// is given null. The getter returns this same list instance, so changes to it are seen by
        /// every holder.
        /// </summary>
        private List<string> _Attachments = new List<string>();
        public List<string> Attachments
        {
            get { return _Attachments; }
            set { _Attachments = value; }
        }

	}
}

/*
 * Serializable record of one dispatched message: numeric id, type and status codes, send time,
 * subject, body, attachments, sender and recipient, with strings defaulting to empty.
 */
using System;

namespace framework_library
{
    [Serializable]
    public class oDispatch
    {
        /// <summary>
        /// When used as interType in dataInteraction, each property maps to a same-named column and
        /// parameter. recId is left out of inserts and updates only if it is named as
        /// identityField.
        /// </summary>
        private int _recId = 0;
        public int recId
        {
            get { return _recId; }
            set { _recId = value; }
        }

        private int _type = 0;
        public int type
        {
            get { return _type; }
            set { _type = value; }
        }

        private int _status = 0;
        public int status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// DateTime.MinValue marks an unset send time. When bound by dataInteraction, this DateTime
        /// passes through utils.fixDate.
        /// </summary>
        private DateTime _dateSent = DateTime.MinValue;
        public DateTime dateSent
        {
            get { return _dateSent; }
            set { _dateSent = value; }
        }

        private string _subject = string.Empty;
        public string subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        private string _message = string.Empty;
        public string message
        {
            get { return _message; }
            set { _message = value; }
        }

        private string _attachments = string.Empty;
        public string attachments
        {
            get { return _attachments; }
            set { _attachments = value; }
        }

        private string _sender = string.Empty;
        public string sender
        {
            get { return _sender; }
            set { _sender = value; }
        }

        private string _recipient = string.Empty;
        public string recipient
        {
            get { return _recipient; }
            set { _recipient = value; }
        }

    }
}

/*
 * Records errors. HandleException writes a row to the pal_Exceptions table with the class, method,
 * message, stack trace and user id. By default it then mails an HTML report through
 * EmailException, which sends it with communication.SendAnEmail. Failures inside the logging and
 * mailing steps are caught and ignored.
 */
using System;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Diagnostics;


namespace framework_library
{
    public class exception
    {
        /// <summary>
        /// Handles the exception
        /// </summary>
        /// <param name="className"></param>
        /// <param name="functionName"></param>
        /// <param name="exception"></param>
        public static void HandleException(string className, string functionName, Exception exception, dynamic user, bool sendMail = true)
        {
            int userID = 0;

            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();

            string query = string.Empty;

            try
            {
                // user is dynamic: null gives 0, and a boxed int such as a session value of 42 is
                // used as is. Any other object must expose recId, whose string form is parsed. An
                // object without recId, or a non-numeric recId, throws, and nothing is logged.
                if (user == null)
                    userID = 0;
                else if (user.GetType() != typeof(int))
                    userID = int.Parse(user.recId.ToString());
                else
                    userID = user;

                command = dataTier.CommandMethods.BeginSQLCommand();

                // DateLogged is set by the database through getdate(), not by the application
                // clock.
                query += "INSERT INTO pal_Exceptions ([ClassName], [FunctionName], [Exception], [UserID], [DateLogged]) ";
                query += "VALUES (@ClassName, @FunctionName, @Exception, @UserID, getdate()) ";

                command.CommandText = query;
                command.Parameters.AddWithValue("@ClassName", className ?? string.Empty);
                command.Parameters.AddWithValue("@FunctionName", functionName ?? string.Empty);
                // The message and stack trace are stored together in one column, separated by " |
                // ".
                command.Parameters.AddWithValue("@Exception", "Message: " + exception.Message + " | StackTrace: " + exception.StackTrace);
                command.Parameters.AddWithValue("@UserID", userID);

                dataTier.SavingMethods.AddRecord(ref command);

                // Mailing happens only after the insert succeeds; a failed insert jumps to the
                // catch and skips the email.
                if (sendMail)
                    EmailException(className, functionName, exception.StackTrace, exception.Message, userID);
            }
            catch (Exception)
            {
                // ignore our exception if this happens
            }
            finally
            {
                // Runs in every case; if the failure came before BeginSQLCommand, it receives the
                // plain SqlCommand created above.
                dataTier.CommandMethods.CompleteSQLCommand(ref command);
            }

        }

        /// <summary>
        /// Email the exception
        /// </summary>
        /// <param name="className">class</param>
        /// <param name="functionName">function</param>
        /// <param name="exception">exception</param>
        public static void EmailException(string className, string functionName, string exception, string exceptionMessage, int userID)
        {
            string tempString = string.Empty;
            // Recipient, sender and subject template come from AppSettings; the subject's
            // {content} placeholder is replaced with "Exception" below.
            string toAddress = ConfigurationManager.AppSettings["support"];
            string fromAddress = ConfigurationManager.AppSettings["from"];
            string subject = ConfigurationManager.AppSettings["subject"];

            tempString += "<html>";
            tempString += "<head>";
            tempString += "<meta http-equiv='Content-Type' content='text/html; charset=iso-8859-1'>";
            tempString += "</head>";
            // The exception parameter carries the stack trace text passed by HandleException, and
            // it is placed after the message in the body.
            tempString += "<font style='font-family: tahoma color:#000000; font-size:12px;'>" + "An error occured on the <b>" + ConfigurationManager.AppSettings["website"] + "</b> website. <br><br>" + "<b>The Exception occured in the following class:</b> " + className + " <br><br>" + "<b>At the following function:</b> " + functionName + " <br><br>" + "<b>The user that experienced the error: " + userID + "<br><br>" + "The exception message: " + exceptionMessage + "<br><br>" + "The exception strack trace: " + exception + "<br><br>" + "Thank You, <br><br>" + ConfigurationManager.AppSettings["website"] + "</font>";
            tempString += "</body></html>";

            // No email is sent while a debugger is attached, so errors raised during debugging
            // only reach the pal_Exceptions table.
            if (!Debugger.IsAttached)
            {
                oEmail email = new oEmail();
                email.toAddress = toAddress;
                email.Subject = subject.Replace("{content}", "Exception");
                email.fromAddress = fromAddress;
                email.Body = tempString;
                
                // The return value is ignored; if sending fails, SendAnEmail logs it with sendMail
                // false and returns false, so no second report email is attempted.
                communication.SendAnEmail(email);
            }
        }
    }
}

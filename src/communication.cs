/*
 * Sends email and SMS messages. SendAnEmail turns an oEmail into a MailMessage and sends it over
 * SMTP. SendSMSMessage reads gateway settings from AppSettings, builds an XML request with
 * ReturnXMLString and posts it as a form field. When the gateway reply lacks "OK", it reports the
 * failure through SendAnEmail. Both methods log failures through exception.HandleException, which
 * can in turn call back into SendAnEmail to mail the error report.
 */
using System;
using System.Linq;
using System.Web;
using System.Configuration;
using System.Net.Mail;
using System.Net;
using System.Text;
using System.IO;

namespace framework_library
{
    /// <summary>
    /// Has only static methods and no fields, so calls share no state.
    /// </summary>
    public class communication
    {
        /// <summary>
        /// Send the email
        /// </summary>
        /// <param name="email">oEmail object containing the body, attachments, etc.</param>
        /// <returns></returns>
        public static bool SendAnEmail(oEmail email, string fromDisplayName = "")
        {
            // Starts true and becomes false only when configuring or sending fails; errors while
            // building the message are rethrown instead of being reported through this flag.
            bool success = true;

            try
            {
                MailMessage mailMessage = new MailMessage();
                SmtpClient client = new SmtpClient();

                mailMessage.Subject = email.Subject;
                // Bodies are always sent as HTML, which the <br/> markup in the SMS failure report
                // and the exception report relies on.
                mailMessage.IsBodyHtml = true;
                mailMessage.Body = email.Body;

                // Setting the ''from'' address.

                if (email.fromAddress != null && email.fromAddress != string.Empty)
                {
                    // The From address is set only when fromAddress is non-empty; otherwise the
                    // sender has to come from the SMTP configuration. An empty fromDisplayName
                    // leaves just the address.
                    MailAddress from = new MailAddress(email.fromAddress, fromDisplayName);
                    mailMessage.From = from;
                }

                // Setting the ''to'' address, if it contains a separator then you can add one or more recipients.

                if (email.toAddress != null && email.toAddress != string.Empty)
                {
                    if (email.toAddress.Contains(";"))
                    {
                        Array receipientArray = email.toAddress.Split(new[] { char.Parse(";") }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string receiver in receipientArray)
                        {
                            MailAddress to = new MailAddress(receiver);
                            mailMessage.To.Add(to);
                        }
                    }
                    else
                    {
                        MailAddress to = new MailAddress(email.toAddress);
                        mailMessage.To.Add(to);
                    }
                }

                // Setting the ''cc'' address, if it contains a separator then you can add one or more recipients.

                if (email.ccAddress != null && email.ccAddress != string.Empty)
                {
                    // Same splitting rule as the To list, applied to the CC recipients.
                    if (email.ccAddress.Contains(";"))
                    {
                        Array recipientArray = email.ccAddress.Split(new[] { char.Parse(";") }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string receiver in recipientArray)
                        {
                            MailAddress cc = new MailAddress(receiver);
                            mailMessage.CC.Add(cc);
                        }
                    }
                    else
                    {
                        MailAddress cc = new MailAddress(email.ccAddress);
                        mailMessage.CC.Add(cc);
                    }
                }

                // Setting the ''bcc'' address, if it contains a separator then you can add one or more recipients.

                if (email.bccAddress != null && email.bccAddress != string.Empty)
                {
                    // Same splitting rule again for the BCC recipients, who stay hidden from the
                    // other recipients.
                    if (email.bccAddress.Contains(";"))
                    {
                        Array recipientArray = email.bccAddress.Split(new[] { char.Parse(";") }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string receiver in recipientArray)
                        {
                            MailAddress bcc = new MailAddress(receiver);
                            mailMessage.Bcc.Add(bcc);
                        }
                    }
                    else
                    {
                        MailAddress bcc = new MailAddress(email.bccAddress);
                        mailMessage.Bcc.Add(bcc);
                    }
                }

                // Setting the attachement/s, read the path for the attachments.

                if (email.Attachments != null && email.Attachments.Count > 0)
                {
                    // Each entry is a file path opened by Attachment; a missing file throws here,
                    // before anything is sent, and is handled by the outer catch.
                    foreach (string filePath in email.Attachments)
                    {
                        Attachment attachment = new Attachment(filePath);
                        mailMessage.Attachments.Add(attachment);
                    }
                }


                // The inner try covers only SMTP configuration and sending, so a send failure is
                // logged and returned as false instead of being thrown.
                try
                {
                    // Sending the email.
                    ConfigResolver.ConfigureSmtp(client);
                    // ConfigResolver.ConfigureSmtp runs first so the client has its server
                    // settings before Send.
                    client.Send(mailMessage);
                }
                catch (Exception ex)
                {
                    // Handling the exceptions.
                    exception.HandleException("communication", System.Reflection.MethodBase.GetCurrentMethod().Name, ex, 0, false);
                    // The logging call above passes user 0 and sendMail false. EmailException
                    // itself calls SendAnEmail, so mailing a send failure would only try the same
                    // failing path again.
                    success = false;
                }
                finally
                {
                    // Releasing the attached files and the connection.
                    mailMessage.Dispose();
                    // Disposing the message above also disposes its attachments and releases their
                    // file handles; the client is released here whether or not the send succeeded.
                    client.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Handling the exceptions.
                exception.HandleException("communication", System.Reflection.MethodBase.GetCurrentMethod().Name, ex, HttpContext.Current.Session["userId"]);
                // Failures while building the message, such as a malformed address or a missing
                // attachment file, are logged with the session's userId and then rethrown to the
                // caller.
                throw ex;
            }

            return success;

        }

        /// <summary>
        /// Send the sms
        /// </summary>
        /// <param name="sms">oSMS object containing the body, number, etc.</param>
        /// <returns></returns>
        public static bool SendSMSMessage(oSMS sms)
        {
            // Stays false unless the gateway reply contains "OK", so a disabled sender, a
            // too-short number or any caught exception all return false.
            bool success = false;
            // These AppSettings reads and parses sit outside the try, so a missing or non-numeric
            // setting throws ArgumentNullException or FormatException to the caller instead of
            // being logged.
            bool sendingActive = bool.Parse(ConfigurationManager.AppSettings["SendingActive"]);

            // Web service card authentication
            string gatewayUser = ConfigurationManager.AppSettings["GatewayUser"];
            string gatewayPassword = ConfigurationManager.AppSettings["GatewayPassword"];
            string gatewayReplyEmail = ConfigurationManager.AppSettings["GatewayReplyEmail"];

            // Web service card SMS message parameters
            string uid = System.Guid.NewGuid().ToString();
            // The uid above is a fresh GUID on every call; these integer settings are written into
            // the XML attributes as plain numbers.
            int gatewayApplication = int.Parse(ConfigurationManager.AppSettings["GatewayApplication"]);
            int gatewayDeliveryReport = int.Parse(ConfigurationManager.AppSettings["GatewayDeliveryReport"]);
            int gatewayStatusReport = int.Parse(ConfigurationManager.AppSettings["GatewayStatusReport"]);
            int gatewayAllowReply = int.Parse(ConfigurationManager.AppSettings["GatewayAllowReply"]);

            string xmlString = string.Empty;
            string responseString = string.Empty;
            string postBackString = string.Empty;
            string tempNumberString = string.Empty;

            try
            {
                // When SendingActive is false, nothing is sent, no email is raised and the method
                // returns false.
                if (sendingActive)
                {
                    // Spaces are removed and the number is passed to utils.FormatMobile with the
                    // "+27" argument; a null sms.Number throws here and lands in the catch.
                    tempNumberString = utils.FormatMobile(sms.Number.Replace(" ", ""), "+27");

                    // A formatted number shorter than 10 characters is skipped silently: no
                    // request and no support email are sent, and the method returns false.
                    if (tempNumberString.Length >= 10)
                    {
                        xmlString = ReturnXMLString(tempNumberString, sms.Body, gatewayUser, gatewayPassword, gatewayReplyEmail, uid, gatewayApplication, gatewayDeliveryReport, gatewayStatusReport, gatewayAllowReply);

                        // Encoding the form into an array of bytes; the url-encoded XML (UTF-8) is plain ASCII.
                        byte[] byteArray = Encoding.ASCII.GetBytes("xmldata=" + WebUtility.UrlEncode(xmlString));

                        // Executing the create request.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["GatewayAddress"]);
                        // The body is a single form field named xmldata; ContentLength must match
                        // the number of bytes written to the request stream below.
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        request.ContentLength = byteArray.Length;

                        // Getting the response & stream. Response stream will be the response for the successs or failure of the SMS.
                        Stream requestStream = request.GetRequestStream();
                        // The request stream is written and closed before GetResponse sends the
                        // request and waits for the reply.
                        requestStream.Write(byteArray, 0, byteArray.Length);
                        requestStream.Close();

                        // The response and its reader are both disposed once the full reply text
                        // has been read.
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (StreamReader readerStr = new StreamReader(response.GetResponseStream()))
                        {
                            responseString = readerStr.ReadToEnd();
                        }

                        // Success is a plain substring test, so any reply containing "OK" anywhere
                        // counts as sent.
                        if (responseString.Contains("OK"))
                        {
                            success = true;
                        }
                        else
                        {
                            // Let''s send them an email, and let them implement our mobile number.
                            oEmail email = new oEmail();
                            // On a rejected message, the raw gateway reply and the SMS text are
                            // emailed to the support address; the result of that email is ignored
                            // and the method still returns false.
                            email.toAddress = ConfigurationManager.AppSettings["support"];
                            email.Subject = "SMS Failed Report - sending to" + tempNumberString;
                            email.fromAddress = ConfigurationManager.AppSettings["from"];
                            email.Body = responseString + "<br/>" + sms.Body;
                            communication.SendAnEmail(email);
                        }

                    }

                }


            }
            catch (Exception ex)
            {
                // Exceptions from formatting, the HTTP request or reading the reply are logged
                // with the session userId, and HandleException's default sendMail also emails the
                // error.
                success = false;

                // Handling the exceptions.
                exception.HandleException("communication", System.Reflection.MethodBase.GetCurrentMethod().Name, ex, HttpContext.Current.Session["userId"]);
            }

            return success;

        }

        /// <summary>
        /// Returns the xml string for the sms message.
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="message"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="replyEmail"></param>
        /// <param name="uid"></param>
        /// <param name="application"></param>
        /// <param name="deliveryReport"></param>
        /// <param name="statusReport"></param>
        /// <param name="allowReply"></param>
        /// <returns></returns>
        private static string ReturnXMLString(string mobile, string message, string user, string password, string replyEmail, string uid, int application, int deliveryReport, int statusReport, int allowReply)
        {
            // Builds one SMS_SEND element inside SENDBATCH and SMSLIST; the credentials, number
            // and report flags go into its attributes and the message is its text.
            string xmlString = string.Empty;

            try
            {
                xmlString += "<?xml version='1.0' encoding='UTF-8'?>";
                xmlString += "<XML>";
                xmlString += "<SENDBATCH>";
                xmlString += "<SMSLIST>";
                // SecurityElement.Escape turns XML-special characters in the message into
                // entities, e.g. "A & B" becomes "A &amp; B", so characters in the text are not
                // read as markup.
                xmlString += "<SMS_SEND user='" + user + "' password='" + password + "' to='" + mobile + "' uid='" + uid + "' application='" + application + "' delivery_report='" + deliveryReport + "' allow_reply='" + allowReply + "' status_report='" + statusReport + "' reply='EMAIL:" + replyEmail + "'>" + System.Security.SecurityElement.Escape(message);
                xmlString += "</SMS_SEND>";
                xmlString += "</SMSLIST>";
                xmlString += "</SENDBATCH>";
                xmlString += "</XML>";
            }
            catch (Exception ex)
            {
                exception.HandleException("communication", System.Reflection.MethodBase.GetCurrentMethod().Name, ex, HttpContext.Current.Session["userId"]);
            }

            return xmlString;
        }

    }
}

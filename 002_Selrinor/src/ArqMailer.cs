/*
 * Sends a status email after a backup run, summarising the computer, the destination, per-folder
 * results and the run's log file. SendEmail reads the email settings from the shared app
 * configuration. It stops early when sending is off, when errors-only mode meets a run without
 * errors, or when host or port is missing. Otherwise it builds the HTML body with
 * CreateHTMLEmailBody and sends it over SMTP, taking the password from the keychain only when
 * authentication is required. The method returns nothing; problems it detects, and exceptions
 * during SMTP setup and sending, are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using log4net;
using System.Web;

namespace Selrinor
{
    class ArqMailer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Error count of the run. It drives both the errors-only rule and the suffix added to the
        /// subject.
        /// </summary>
        private int errorCount;
        private Target target;
        private List<BucketBackupResult> bucketBackupResults;
        /// <summary>
        /// Path of the log file to embed in the body. It may be null, and the body then shows an
        /// error line instead of the log.
        /// </summary>
        private string logPath;

        public ArqMailer(int theErrorCount, Target theTarget, List<BucketBackupResult> theBucketBackupResults, string theLogPath)
        {
            this.errorCount = theErrorCount;
            this.target = theTarget;
            this.bucketBackupResults = theBucketBackupResults;
            this.logPath = theLogPath;
        }

        public void SendEmail()
        {
            EmailConfig emailConfig = null;
            FError error = null;
            // A failure to read the config ends the send with just a log entry.
            if (!AppConfig.Shared.GetEmailConfig(ref emailConfig, ref error)) {
                log.Error("error reading email config: " + error.Description);
                return;
            }
            if (!emailConfig.SendEmail) {
                log.Debug("not configured to send email");
                return;
            }

            // Errors-only mode skips runs with zero errors; any nonzero count still sends.
            if (emailConfig.EmailErrorsOnly && this.errorCount == 0) {
                log.Info("no errors; not sending email");
                return;
            }

            log.Debug("sending email");

            // The host must be non-empty and the port nonzero before a client is built.
            if (emailConfig.SMTPHostname == null || emailConfig.SMTPHostname.Length == 0) {
                log.Error("missing SMTP hostname");
                return;
            }
            if (emailConfig.SMTPPort == 0) {
                log.Error("missing SMTP port");
                return;
            }

            // A failed log read does not stop the send; the body then carries an error line in
            // place of the log.
            string emailBody = CreateHTMLEmailBody();

            try {
                SmtpClient client = new SmtpClient();
                client.Port = emailConfig.SMTPPort;
                client.Host = emailConfig.SMTPHostname;
                client.EnableSsl = emailConfig.UseTLS;
                // SmtpClient timeouts are in milliseconds, so a send waits at most 10 seconds.
                client.Timeout = 10000;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.UseDefaultCredentials = false;
                if (emailConfig.SMTPServerRequiresAuthentication) {
                    // The password is looked up by fixed label and account constants. If no item
                    // is found, the method logs and returns without sending.
                    KeychainItem smtpPasswordItem = KeychainFactory.GetKeychain().GetExistingItemWithLabelAndAccount(EmailConfig.PASSWORD_KEYCHAIN_LABEL, EmailConfig.PASSWORD_KEYCHAIN_ACCOUNT, ref error);
                    if (smtpPasswordItem == null) {
                        log.Error("Failed to read SMTP password: " + error.Description);
                        return;
                    }
                    // The stored password bytes are decoded as UTF-8.
                    client.Credentials = new NetworkCredential(emailConfig.Username, Encoding.UTF8.GetString(smtpPasswordItem.PasswordData));
                }

                string subject = emailConfig.Subject;
                if (subject == null || subject.Length == 0) {
                    subject = "Arq Backup on " + Computer.GetName();
                }
                // Appends the count with plural handling: 1 gives "(1 error)", while 0 and 3 give
                // "(0 errors)" and "(3 errors)".
                subject = subject + " (" + errorCount + " error" + (errorCount == 1 ? "" : "s") + ")";

                MailMessage mm = new MailMessage(emailConfig.FromAddress, emailConfig.ToAddress, subject, emailBody);
                mm.IsBodyHtml = true;
                mm.BodyEncoding = System.Text.Encoding.UTF8;
                mm.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                client.Send(mm);

                log.Debug("sent email to " + emailConfig.ToAddress);
            } catch (Exception ex) {
                // Only the exception message is logged, for any failure in client setup,
                // credential lookup or sending.
                log.Error("failed to send email: " + ex.Message);
            }
        }

        private string CreateHTMLEmailBody()
        {
            System.Text.StringBuilder emailBody = new System.Text.StringBuilder();
            emailBody.Append("<html><body>");

            // Computer and target information
            emailBody.Append("<table>");
            // Computer and destination names are HTML-encoded before they are inserted into the
            // table.
            emailBody.Append("<tr><td style=\"text-align: right; padding: 5px\">Computer:</td><td style=\"padding: 5px\"><strong>" + HttpUtility.HtmlEncode(Selrinor.Computer.GetName()) + "</strong></td></tr>");
            emailBody.Append("<tr><td style=\"text-align: right; padding: 5px\">Destination:</td><td style=\"padding: 5px\"><strong>" + HttpUtility.HtmlEncode(target.EndpointDisplayName) + "</strong></td></tr>");
            emailBody.Append("</table>");

            emailBody.Append("<p>&nbsp;</p>");

            // Bucket information
            emailBody.Append("<table>");
            emailBody.Append("<tr>");
            emailBody.Append("<th style=\"padding: 5px\">Folder</th>");
            emailBody.Append("<th style=\"padding: 5px\">Start Date</th>");
            emailBody.Append("<th style=\"padding: 5px\">End Date</th>");
            emailBody.Append("<th style=\"padding: 5px\">Scanned</th>");
            emailBody.Append("<th style=\"padding: 5px\">Uploaded</th>");
            emailBody.Append("</tr>");
            // Adds one row per bucket result, in list order. Start and end are shown in local time
            // in the short general format, and sizes are made readable by ByteSize.
            foreach (BucketBackupResult bbr in this.bucketBackupResults) {
                emailBody.Append("<tr>");
                emailBody.Append("<th style=\"padding: 5px\">" + bbr.Bucket.BucketName + "</th>");
                emailBody.Append("<th style=\"padding: 5px\">" + bbr.StartDateUtc.ToLocalTime().ToString("g") + "</th>");
                emailBody.Append("<th style=\"padding: 5px\">" + bbr.EndDateUtc.ToLocalTime().ToString("g") + "</th>");
                emailBody.Append("<th style=\"padding: 5px\">" + ByteSize.GetDescriptionForSize(bbr.Scanned) + "</th>");
                emailBody.Append("<th style=\"padding: 5px\">" + ByteSize.GetDescriptionForSize(bbr.Uploaded) + "</th>");
                emailBody.Append("</tr>");
            }
            emailBody.Append("</table>");

            emailBody.Append("<p>&nbsp;</p>");

            // Log
            emailBody.Append("<p><b>Log:</b></p>");

            // Get log data
            FError error = null;
            byte[] logData = null;
            // The log is read whole into a buffer presized by the large-object-heap constant. A
            // null path leaves logData null.
            if (this.logPath != null) {
                using (MemoryStream ms = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                    if (FileManager.SharedFileManager.GetContentsOfFile(logPath, ms, ref error)) {
                        logData = ms.ToArray();
                    }
                }
            }
            if (logData == null) {
                // When there was no log path, error is still null, so this line ends without any
                // detail.
                emailBody.Append("Error reading log file: " + error);
            } else {
                // Convert line breaks to HTML line breaks
                string logDataString = System.Text.Encoding.UTF8.GetString(logData);
                // Only \n is replaced, so a \r\n pair keeps its carriage return, which browsers
                // render as whitespace.
                logDataString = logDataString.Replace("\n", "<br />");
                emailBody.Append(logDataString);
            }

            emailBody.Append("</body></html>");

            return emailBody.ToString();
        }
    }
}

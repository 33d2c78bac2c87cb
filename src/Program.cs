/*
 * Builds and emails a daily HTML status report from a database table. Main calls AnalizeData,
 * which either turns every row of dbo.LastStatusReport into HTML table rows or returns a marker
 * string. PopulateBody puts that text and the date into the HTML template, and
 * SendHtmlFormattedEmail sends the result over SMTP using app settings. LogInfo appends
 * timestamped lines to a fixed log file throughout. When the query throws a SqlException, only the
 * error is logged and no mail is sent.
 */
using System;
using System.Net.Mail;
using System.Reflection;
using System.IO;
using System.Text;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace PLUSEmail
{
    internal class Program
    {
        private static void Main(string[] args)
        {


            // The "D" long-date pattern under en-US gives the subject and template the same text
            // whatever culture the machine runs in.
            string currdate = System.DateTime.Now.ToString("D", CultureInfo.CreateSpecificCulture("en-US"));

            string strData = AnalizeData();

            // The markers "NoIssues" and "SQLIssue" come back through the same string as the HTML,
            // so these comparisons must match AnalizeData exactly; any other value is treated as
            // table rows.
            if (strData != "NoIssues" && strData != "SQLIssue")
            {
                string EmailTemplate = PopulateBody(strData, currdate);

                LogInfo("Mail Is redy to be sent | ");

                string Recipients = ConfigurationManager.AppSettings["Recipients"];

                // Success is detected only by the exact text "OK"; on failure the sender has
                // already logged the error message.
                if (SendHtmlFormattedEmail(Recipients, "Web-Flows reliability status report for " + currdate, EmailTemplate, Recipients) == "OK")
                {
                    LogInfo("Mail Is Sent to " + Recipients + " | ");
                }
            }
            else
            {

                if (strData == "NoIssues")
                {
                    // Replacing the marker with a heading lets the all-clear mail use the same
                    // template and send path.
                    strData = "<h1 style=\"color: #0085cc;\">THERE ARE NO ANY ISSUES</h1>";
                    string EmailTemplate = PopulateBody(strData, currdate);

                    LogInfo("Mail Is redy to be sent | ");

                    string Recipients = ConfigurationManager.AppSettings["Recipients"];

                    if (SendHtmlFormattedEmail(Recipients, "Web-Flows reliability status report for " + currdate, EmailTemplate, Recipients) == "OK")
                    {
                        LogInfo("Mail Is Sent to " + Recipients + " | ");
                    }
                }

            }
        }

        private static string AnalizeData()
        {
            // The string starts with the header row and each record appends one row, so a result
            // with rows gives the header plus one row per record. An empty result replaces the
            // whole string with the marker.
            string strIssues = "<tr><th> CR Name </th><th> WebFlow Version </th><th> Issue </th></tr>";
            using SqlConnection sql_cnn = new SqlConnection(ConfigurationManager.ConnectionStrings["connStr"].ConnectionString);
            try
            {
                sql_cnn.Open();

                SqlCommand cmd = sql_cnn.CreateCommand();
                cmd.CommandText = "SELECT * FROM dbo.LastStatusReport";
                cmd.CommandType = CommandType.Text;

                SqlDataReader rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        // Each record fills SectionName, WebFlowVersion and Reason in the same
                        // order as the header columns.
                        strIssues += "<tr><td>" + rdr["SectionName"] + "</td><td>" + rdr["WebFlowVersion"] + "</td><td>" + rdr["Reason"] + "</td></tr>";
                    }
                }
                else
                {
                    strIssues = "NoIssues";
                    LogInfo("No issues found. | ");
                }

                rdr.Close();

                // Connection close
                sql_cnn.Close();

                return strIssues;
            }

            catch (SqlException e)
            {
                // Only SqlException is handled here; its message is logged, and the marker tells
                // Main to send nothing.
                LogInfo(e.Message);

                return "SQLIssue";
            }
        }

        private static string PopulateBody(string description, string pCurrDate)
        {
            string body = string.Empty;

            // CodeBase is a file URI, so it is parsed through Uri first to get a local path, and
            // the directory is taken from that; the template must sit beside the executable.
            using (StreamReader reader = new StreamReader(Path.Combine(Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "EmailTemplate.htm")))
            {

                body = reader.ReadToEnd();

                // Replace swaps every occurrence of each placeholder, not just the first.
                body = body.Replace("{CurrentDate}", pCurrDate);
                body = body.Replace("{ReportBody}", description);

            }

            return body;

        }

        // Send an email
        private static string SendHtmlFormattedEmail(string recepientEmail, string subject, string body, string destination)
        {

            using (MailMessage mailMessage = new MailMessage())
            {
                //Sender email address
                mailMessage.From = new MailAddress(ConfigurationManager.AppSettings["UserName"]);

                mailMessage.Subject = subject;
                mailMessage.Body = body;
                mailMessage.IsBodyHtml = true;

                string[] arrayEmails = destination.Split(',');

                foreach (string email in arrayEmails)
                {
                    mailMessage.To.Add(new MailAddress(email));
                }


                using SmtpClient smtp = new SmtpClient();

                smtp.Host = ConfigurationManager.AppSettings["Host"];
                // Convert.ToBoolean returns false for a missing (null) setting and accepts "true"
                // or "false" in any case.
                smtp.EnableSsl = Convert.ToBoolean(ConfigurationManager.AppSettings["EnableSsl"]);

                System.Net.NetworkCredential NetworkCred = new System.Net.NetworkCredential();
                NetworkCred.UserName = ConfigurationManager.AppSettings["UserName"];
                NetworkCred.Password = ConfigurationManager.AppSettings["Password"];

                // Credentials is assigned after this line, so the client ends up holding the
                // configured user name and password.
                smtp.UseDefaultCredentials = true;
                smtp.Credentials = NetworkCred;
                // int.Parse throws if Port is missing or not numeric, and this runs outside the
                // try, so that error is not returned as a message.
                smtp.Port = int.Parse(ConfigurationManager.AppSettings["Port"]);

                try
                {
                    smtp.Send(mailMessage);
                    return "OK";
                }

                catch (Exception e)
                {
                    LogInfo("SMTP error | " + e.Message);
                    // Send failures are logged and returned as text, so the caller logs
                    // "Mail Is Sent" only after "OK".
                    return e.Message;
                }
            }            
        }

        public static void LogInfo(string strContent)
        {
            StringBuilder sb = null;

            // The folder is fixed and created if needed. Each call opens the file in append mode,
            // writes one line and closes it, so earlier entries are already on disk if a later
            // step fails.
            string strPath = @"c:\PLUS\Logs\";

            // Checking if folder exist or not
            if (!Directory.Exists(strPath))
            {
                Directory.CreateDirectory(strPath);
            }

            string strFileName = Path.Combine(strPath, "PlusMailing.log");

            // Each line is "Log : " plus the message plus the current time, which is why callers
            // end their messages with " | ".
            sb = new StringBuilder("Log : ");
            sb.Append(strContent);
            sb.Append(DateTime.Now.ToString());
            sb.AppendLine();


            // Get the stream writer object
            StreamWriter sw = new StreamWriter(strFileName, true);


            // write to file
            sw.Write(sb);


            // closing the file.
            sw.Close();
        }
    }
}

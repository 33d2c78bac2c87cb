using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using netDumbster.smtp;
using Xunit;

namespace PLUSEmail.Tests
{
    // Each test runs the built program in its own process against the SQL Server stand-in on the
    // ports that the shipped App.config names; they share those ports, so they run one at a time.
    public class ProgramTests
    {
        /// <summary>
        /// Four levels up from the test output folder, such as tests/bin/Debug/net8.0, is the
        /// repository root.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// This is the output path below tests, such as bin/Debug/net8.0. It is reused under src
        /// and stubs/SqlServer, so all three projects must be built with the same configuration and
        /// framework.
        /// </summary>
        private static readonly string Bin = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
        private static readonly string Schema = File.ReadAllText(Path.Combine(Root, "src", "LastStatusReport.sql"));

        // Starts the stand-in on the given scripts, runs the program in a fresh folder and returns its log.
        private static string Run(params string[] scripts)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            ProcessStartInfo stub = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            stub.ArgumentList.Add(Path.Combine(Root, "stubs", "SqlServer", Bin, "SqlServer.dll"));
            stub.ArgumentList.Add("1433");

            for (int i = 0; i < scripts.Length; i++)
            {
                File.WriteAllText(Path.Combine(dir, i + ".sql"), scripts[i]);
                stub.ArgumentList.Add(Path.Combine(dir, i + ".sql"));
            }

            using (Process server = Process.Start(stub))
            {
                server.StandardOutput.ReadLine();
                ProcessStartInfo program = new ProcessStartInfo("dotnet", Path.Combine(Root, "src", Bin, "Program.dll")) { WorkingDirectory = dir };
                Process.Start(program).WaitForExit();
                server.Kill();
                server.WaitForExit();
            }

            // On Windows the rooted second part makes Path.Combine drop dir. Elsewhere the
            // backslashed string is one relative name inside dir.
            return File.ReadAllText(Path.Combine(dir, @"c:\PLUS\Logs\", "PlusMailing.log"));
        }

        [Fact]
        public void ReportMailHoldsEveryRow()
        {
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(2525))
            {
                // Two rows go in, and the expected table lists them in insertion order after the
                // header row.
                string log = Run(Schema, "INSERT INTO dbo.LastStatusReport VALUES ('Payments', '4.2.1', 'Timeout'), ('Orders', '4.1.0', 'Login error');");

                SmtpMessage mail = Assert.Single(smtp.ReceivedEmail);
                Assert.Equal("reports@example.com", mail.FromAddress.Address);
                Assert.Equal(new[] { "ops@example.com", "qa@example.com" }, mail.ToAddresses.Select(a => a.Address));
                Assert.Equal("Web-Flows reliability status report for " + DateTime.Now.ToString("D", CultureInfo.CreateSpecificCulture("en-US")), mail.Headers["Subject"]);
                Assert.Contains("<table border=\"1\"><tr><th> CR Name </th><th> WebFlow Version </th><th> Issue </th></tr><tr><td>Payments</td><td>4.2.1</td><td>Timeout</td></tr><tr><td>Orders</td><td>4.1.0</td><td>Login error</td></tr></table>", mail.MessageParts[0].BodyData);
                Assert.Contains("Log : Mail Is redy to be sent | ", log);
                Assert.Contains("Log : Mail Is Sent to ops@example.com,qa@example.com | ", log);
            }
        }

        [Fact]
        public void EmptyViewMailsNoIssues()
        {
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(2525))
            {
                // Only the schema runs, so the view exists but has no rows.
                string log = Run(Schema);

                Assert.Contains("THERE ARE NO ANY ISSUES", Assert.Single(smtp.ReceivedEmail).MessageParts[0].BodyData);
                Assert.Contains("Log : No issues found. | ", log);
                Assert.Contains("Log : Mail Is Sent to ", log);
            }
        }

        [Fact]
        public void MissingViewLogsTheSqlErrorAndSendsNothing()
        {
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(2525))
            {
                // With no scripts the table is never created, so the query fails and SQLite's
                // error text reaches the log.
                string log = Run();

                Assert.Equal(0, smtp.ReceivedEmailCount);
                Assert.Contains("no such table: dbo.LastStatusReport", log);
            }
        }

        [Fact]
        public void FailedSendIsNotLoggedAsSent()
        {
            // No SMTP server is started on 2525 here, so the send itself fails.
            string log = Run(Schema);

            Assert.Contains("Log : SMTP error | ", log);
            Assert.DoesNotContain("Mail Is Sent", log);
        }
    }
}

/*
 * Posts messages to api/v1/email and checks the .eml files the sink writes. Send gives each
 * message a random subject and asserts that the server answers 200. Kept reads every kept file and
 * returns those whose Subject header matches, so each test finds only its own messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace AlertViewerApi.Tests
{
    // POST /api/v1/email through the SMTP sink of the start command, which keeps each message in RUN_DIR/mail.
    public class EmailTests
    {
        static string[] Kept(string subject)
        {
            // Without RUN_DIR, it walks up from the test binaries to the first folder containing
            // scripts and uses that folder's run directory.
            string run = Environment.GetEnvironmentVariable("RUN_DIR");
            if (run == null)
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "scripts"))) dir = dir.Parent;
                run = Path.Combine(dir.FullName, "run");
            }
            return Directory.GetFiles(Path.Combine(run, "mail"), "*.eml").Select(File.ReadAllText).Where(m => m.Contains("Subject: " + subject)).ToArray();
        }

        static string Send(object to)
        {
            string subject = "Test " + Guid.NewGuid().ToString("N").Substring(0, 12);
            var response = Api.Client().PostAsync("api/v1/email", Api.Json(new { Subject = subject, Body = "<p>Hello from the tests</p>", To = to })).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return subject;
        }

        [Fact]
        public void SendsOneHtmlMessageToEveryRecipient()
        {
            // Two recipients in one request give a single message, listing both in one
            // X-Envelope-To header.
            string mail = Assert.Single(Kept(Send(new[] { "anna@example.test", "ben@example.test" })));
            Assert.Contains("X-Envelope-From: alertviewer@localhost", mail);
            Assert.Contains("X-Envelope-To: anna@example.test, ben@example.test", mail);
            Assert.Contains("Content-Type: text/html", mail);
            Assert.Contains("<p>Hello from the tests</p>", mail);

            // A plain string for To is accepted as well.
            mail = Assert.Single(Kept(Send("carl@example.test")));
            // The trailing CRLF shows that no second recipient follows.
            Assert.Contains("X-Envelope-To: carl@example.test\r\n", mail);
        }

        [Fact]
        public void WithoutRecipientFailsAndSendsNothing()
        {
            string subject = "Test " + Guid.NewGuid().ToString("N").Substring(0, 12);
            // With no To field, the server answers 500 and the sink keeps nothing under that
            // subject.
            var response = Api.Client().PostAsync("api/v1/email", Api.Json(new { Subject = subject, Body = "<p>x</p>" })).Result;
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Empty(Kept(subject));
        }
    }
}

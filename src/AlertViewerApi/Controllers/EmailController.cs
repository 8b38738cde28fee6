/*
 * Sends an HTML email over SMTP from a JSON POST body holding Subject, Body and To, with server,
 * port, credentials, SSL and sender taken from application settings. The action first builds an
 * SmtpClient from settings, then a MailMessage from the JSON, logs sender, recipients and subject,
 * and sends synchronously. Any exception is logged with its inner message and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using GlobalLoggerNs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oracle.ManagedDataAccess.Client;

namespace AlertViewerApi.Controllers
{
    public class EmailController : ApiController
    {

        [HttpPost]
        [Route("api/v1/email")]
        public IHttpActionResult PostEmail([FromBody] JToken contents)
        {
            try
            {
                // Defaults to port 25 when "mailer-port" is absent; a present but non-numeric
                // value makes Int32.Parse throw into the general catch.
                int mailerPort = 25;
                if (WebConfigurationManager.AppSettings["mailer-port"] != null)
                {
                    mailerPort = Int32.Parse(WebConfigurationManager.AppSettings["mailer-port"]);
                }
                SmtpClient client = new SmtpClient(WebConfigurationManager.AppSettings["mailer-domain"], mailerPort);
                // Only the setting's presence matters, so any value, even "false", enables default
                // credentials; otherwise mailer-login and mailer-password are used.
                if (WebConfigurationManager.AppSettings["mailer-use-default-credentials"] != null)
                {
                    client.UseDefaultCredentials = true;
                }
                else
                {

                    client.Credentials = new NetworkCredential(WebConfigurationManager.AppSettings["mailer-login"],
                                                           WebConfigurationManager.AppSettings["mailer-password"]);
                }
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                // Same presence rule: SSL stays on unless "mailer-disable-ssl" exists with any
                // value.
                if (WebConfigurationManager.AppSettings["mailer-disable-ssl"] != null)
                {
                    client.EnableSsl = false;
                }
                else
                {
                    client.EnableSsl = true;
                }
                //prepare email
                string from = WebConfigurationManager.AppSettings["mailer-from"];
                // With no "mailer-from" setting, the login name becomes the sender address.
                if (from == null)
                {
                    from = WebConfigurationManager.AppSettings["mailer-login"];
                }
                // If Subject or Body is absent, SelectToken returns null and ToString throws a
                // NullReferenceException, which the general catch logs and rethrows.
                string subj = contents.SelectToken("Subject").ToString();
                string body = contents.SelectToken("Body").ToString();
                MailMessage msg = new MailMessage();
                msg.From = new MailAddress(from);
                msg.Subject = subj;
                msg.Body = body;
                List<string> tos = new List<string>();

                // "To" may be a JSON array or a single value; ["a@x","b@x"] adds two recipients,
                // "a@x" adds one; tos mirrors msg.To only for the log line.
                if (contents.SelectToken("To") is JArray)
                {
                    foreach (JToken to in (JArray)contents.SelectToken("To"))
                    {
                        msg.To.Add(to.ToString());
                        tos.Add(to.ToString());
                    }
                }
                else
                {
                    msg.To.Add(contents.SelectToken("To").ToString());
                    tos.Add(contents.SelectToken("To").ToString());
                }

                msg.IsBodyHtml = true;
                GlobalLogger.log($"Sending email: from = {from}, to = {String.Join("; ", tos)}, subject = {subj}", GlobalLogger.CRITICAL, this);
                client.Send(msg);

                return Ok();
            }
            catch (SmtpException e)
            {
                GlobalLogger.log("Sending email failed: " + e.Message, GlobalLogger.CRITICAL, this);
                // Logs the inner exception's message, or repeats the outer message when there is
                // no inner one.
                GlobalLogger.log("Inner exception in sending email: " + (e.InnerException == null || e.InnerException.Message == null ? e.Message : e.InnerException.Message), GlobalLogger.CRITICAL, this);
                // A bare throw keeps the original stack trace and lets Web API turn the exception
                // into an error response.
                throw;
            }
            catch (Exception e)
            {
                GlobalLogger.log("Sending email failed: " + e.Message, GlobalLogger.CRITICAL, this);
                GlobalLogger.log("Inner exception in sending email: " + (e.InnerException == null || e.InnerException.Message == null ? e.Message : e.InnerException.Message), GlobalLogger.CRITICAL, this);
                throw;
            }
        }
    }
}

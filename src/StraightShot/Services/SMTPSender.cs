/*
 * Sends mail in three independent ways: System.Net.Mail SMTP with host, port and SSL read from app
 * preferences, MailKit SMTP, and the Mailgun HTTP API through RestSharp. The methods share no
 * state, and each one builds its own client and message per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using SelreTix;
using SelreTix.Data;
using SelreTix.Data.Models;

using RestSharp;
using RestSharp.Authenticators;
using MimeKit;
using MailKit.Security;
using MailKit.Net.Smtp;
using MailKit;

namespace StraightShot.Services
{
    public static class SMTPSender
    {
        public static async Task sendEmail(string toAddress, string subject, string body)
        {
            var fromAddress = "information@mailer.example";
            using var mail = new MailMessage(fromAddress, toAddress, subject, body);
            mail.IsBodyHtml = true;
            // Host, port and the SSL flag come from Preferences, and the built-in defaults are
            // used when no value has been saved.
            using var smtp = new System.Net.Mail.SmtpClient(Preferences.Default.Get("smtp_host", "smtp.mailgun.org"), Preferences.Default.Get("smtp_port", 587));
            smtp.EnableSsl = Preferences.Default.Get("smtp_ssl", true);
            smtp.UseDefaultCredentials = false;
            smtp.Credentials = new NetworkCredential(fromAddress, "EMAIL_PASSWORD");
            try
            {
                smtp.Send(mail);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return;
        }


        public static async Task SendMessageSmtp(string toAddress, string body)
        {
            var message = new MimeMessage();

            message.From.Add(new MailboxAddress("Excited Admin", "admin@mailer.example"));
            message.To.Add(new MailboxAddress("Excited User", toAddress));
            message.Subject = "Hello";

            message.Body = new TextPart("html") { Text = body };


            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                // Passing false selects MailKit's StartTlsWhenAvailable mode, so the session is
                // upgraded to TLS only if the server offers STARTTLS.
                client.Connect("smtp.mailgun.org", 587, false);

                // Note: only needed if the SMTP server requires authentication
                client.AuthenticationMechanisms.Remove("XOAUTH2");
                // Removing XOAUTH2 first leaves only password-based mechanisms for this login.
                client.Authenticate("postmaster@YOUR_MAILGUN_DOMAIN", "SMTP_PASSWORD");

                // Unlike sendEmail, this method does not catch failures, so they propagate to the
                // caller.
                client.Send(message);
                client.Disconnect(true);
            }


        }




        public static async Task<RestResponse> Send()
        {
            // The Mailgun API uses basic authentication with the fixed user name "api". The key
            // comes from the API_KEY environment variable, with a literal fallback when it is
            // unset.
            var options = new RestClientOptions("https://api.mailgun.net")
            {
                Authenticator = new HttpBasicAuthenticator("api",
                Environment.GetEnvironmentVariable("API_KEY") ?? "API_KEY")
            };
            // Manual: https://documentation.mailgun.com/en/latest/api-sending.html#examples

            var client = new RestClient(options);
            var request = new RestRequest("/v3/YOUR_MAILGUN_DOMAIN/messages", Method.Post);
            // Forces multipart/form-data encoding for the form fields added below.
            request.AlwaysMultipartFormData = true;
            request.AddParameter("from", "Mailgun Sandbox <postmaster@YOUR_MAILGUN_DOMAIN>");
            request.AddParameter("to", "Test User <test.user@mail.example>");
            request.AddParameter("subject", "Hello Test User");
            request.AddParameter("text", "Congratulations Test User, you just sent an email with Mailgun! You are truly awesome!");
            // The response is returned as is. ExecuteAsync reports HTTP errors inside the response
            // rather than throwing, so callers must check its status.
            var response = await client.ExecuteAsync(request);
            return response;
        }

        public static RestResponse SendSimpleMessage()
        {
            return null;
        }
    }
}

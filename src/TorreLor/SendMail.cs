using System;
using System.Net;
using System.Net.Mail;

namespace TorreLor
{
    /// <summary>
    /// Static fields hold the message; a caller sets them and sends while it holds thisLock, so
    /// threads do not mix the subject and body of different emails. A failed send throws to the
    /// caller, which records it in HeartBeatError.
    /// </summary>
    class SendMail
    {
        public static readonly object thisLock = new object();
        public static string fromAddress { get; set; }
        public static string toAddress { get; set; }
        public static string host { get; set; }
        public static string networkId { get; set; }
        public static string networkPW { get; set; }
        public static string subject { get; set; }
        public static string body { get; set; } 

        public static void sendMail()
        {
            using (MailMessage mail = new MailMessage())
            using (SmtpClient SmtpServer = new SmtpClient())
            {
                mail.From = new MailAddress(fromAddress);
                mail.To.Add(new MailAddress(toAddress));
                mail.Subject = subject;
                mail.Body = body;

                // Port 587 is the SMTP submission port; STARTTLS encrypts the session before
                // the credentials are sent.
                SmtpServer.Port = 587;
                SmtpServer.Host = host;
                SmtpServer.EnableSsl = true;
                SmtpServer.UseDefaultCredentials = false;
                SmtpServer.Credentials = new NetworkCredential(networkId, networkPW);
                SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;

                SmtpServer.Send(mail);
            }
        }
    }
}

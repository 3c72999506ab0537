/*
 * Builds an outgoing System.Net.Mail message from stored message fields, and serializes a finished
 * message for HTTP transfer. PrepareMessage fills in a MailMessage that the caller supplies:
 * sender, subject, HTML body, recipients, in-memory attachments, inline images and priority.
 * ConvertMessageToBase64 turns such a message into a MIME stream encoded as Base64 text. Inline
 * images need their Cid- files to be in the Images working folder already.
 */
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Text;

namespace Pegasus.Scheduler.Messaging
{
    internal static class MessageUtilities
    {
        #region Internal methods

        /// <summary>
        /// Changes the passed message instead of returning one. Recipient lists may use semicolons
        /// or commas, because both are rewritten to the comma form that MailAddressCollection.Add
        /// parses; for example, "a@x;b@y" becomes "a@x,b@y".
        /// </summary>
        internal static void PrepareMessage(string senderAddress, string senderDisplay, string recipientsTo, string recipientsCC, String subject, string body, string priority, List<SMTPAttach> attachments, MailMessage message)
        {
            if (string.IsNullOrEmpty(senderDisplay))
            {
                message.From = new MailAddress(senderAddress);
            }
            else
            {
                message.From = new MailAddress(senderAddress, senderDisplay);
            }
            message.Subject = subject;
            message.IsBodyHtml = true;
            message.Body = body;

            if (!string.IsNullOrEmpty(recipientsTo))
            {
                message.To.Add(recipientsTo.Replace(';', ','));
            }

            if (!string.IsNullOrEmpty(recipientsCC))
            {
                message.CC.Add(recipientsCC.Replace(';', ','));
            }

            if (attachments != null)
            {
                foreach (SMTPAttach attachment in attachments)
                {
                    // Each attachment's bytes are wrapped in a new MemoryStream under its desired
                    // file name.
                    Attachment attach = new Attachment(new MemoryStream(attachment.BinaryContent), attachment.DesiredFilename);
                    message.Attachments.Add(attach);
                }
            }

            //Embed any inline images
            string tempPath = Utilities.GetWorkingPath("Images");
            // The body is parsed only to find img tags whose src is cid:<id>. For each one, the
            // first file matching Cid-<id>.* in the Images folder is attached with ContentId <id>.
            // If no file matches, the [0] index throws.
            var doc = new mshtml.HTMLDocument() as mshtml.IHTMLDocument2;

            doc.write(body);

            foreach (mshtml.IHTMLElement element in doc.images)
            {
                string src = (string)element.getAttribute("src");
                string pre = "cid:";
                if (src.StartsWith(pre))
                {
                    //Attach the image and assign it to the content id
                    Attachment attach = new Attachment(Directory.GetFiles(tempPath, "Cid-" + src.Substring(pre.Length) + ".*")[0]);
                    attach.ContentId = src.Substring(pre.Length);

                    message.Attachments.Add(attach);
                }
            }

            // Any code other than L or H, including null, gives normal priority.
            switch (priority)
            {
                case "L":
                    message.Priority = MailPriority.Low;
                    break;
                case "H":
                    message.Priority = MailPriority.High;
                    break;
                default:
                    message.Priority = MailPriority.Normal;
                    break;
            }
        }

        /// <summary>
        /// MimeKit writes the whole MIME message, headers and attachments included, into memory.
        /// Those bytes are then sent as Base64 in UTF-8 text/plain content.
        /// </summary>
        internal static StringContent ConvertMessageToBase64(MailMessage message)
        {
            using (MimeMessage eMessage = MimeMessage.CreateFromMailMessage(message))
            using (MemoryStream memory = new MemoryStream())
            {
                eMessage.WriteTo(memory);
                memory.Position = 0;
                return new StringContent(System.Convert.ToBase64String(memory.ToArray()), Encoding.UTF8, "text/plain");
            }
            
        }
        #endregion

        #region Private methods
        #endregion
    }
}

/*
 * Contract for a disposable message transport with three operations: reset it, send a message with
 * To and CC recipients, a priority and attachments, or run a test send using a settings
 * dictionary. Both send operations return a string.
 */
using System;
using System.Collections.Generic;

namespace Pegasus.Scheduler.Messaging
{
    public interface ITransport : IDisposable
    {
        void Reset();

        string SendMessage(string senderAddress, string senderDisplay, string recipientsTo, string recipientsCC,
            string subject, string body, string priority, List<SMTPAttach> attachments);

        string Test(string senderAddress, string senderDisplay, string subject, string recipient, string body,
            Dictionary<string, string> settings);
    }
}

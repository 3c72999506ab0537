/*
 * Sends queued email on a background timer loop. EnableMessaging reads settings, picks SMTP or
 * Microsoft Graph, and arms a one-shot timer. Each tick stops the timer and runs DoRunAsync on a
 * BackgroundWorker, which re-arms the timer only when its work ends, so passes never overlap. A
 * pass does one of three things: it purges old batches (at most every four hours), sends a block
 * of ready message items, or idles when email is not configured. Sending attaches the batch-wide
 * and per-item files, password-protecting PDFs, then records each item's status and recalculates
 * the batches it touched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using Pegasus.Scheduler.EF;
using iTextSharp.text.pdf;
using System.IO;

namespace Pegasus.Scheduler.Messaging
{
  internal static class BackgroundMessenger
  {
    private const int GraphSpacingMilliseconds = 2000;

    private static TimeSpan intervalFirst = TimeSpan.FromSeconds(5);
    private static TimeSpan intervalBusy = TimeSpan.FromSeconds(5);
    private static TimeSpan intervalIdle = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Passing this as the period makes the timer fire only once; passing it as the due time stops
    /// the timer.
    /// </summary>
    private static TimeSpan intervalNever = TimeSpan.FromMilliseconds(-1);

    private static System.Threading.Timer workerTimer;
    private static BackgroundWorker worker;
    /// <summary>
    /// Starts a day in the past, so the first pass always purges before any sending.
    /// </summary>
    private static DateTime lastPurgeRun = DateTime.Now.AddDays(-1);
    private static TimeSpan intervalNext;
    private static int maxMessagesToGetAtOneTime = 100;
    /// <summary>
    /// The last error text written to the event log; the same error on later passes is not logged
    /// again.
    /// </summary>
    private static string lastLoggedError = String.Empty;
    private static string emailServerType = String.Empty;

    /// <summary>
    /// True only when the selected server type has its key setting: the SMTP server name or the
    /// Graph tenant id.
    /// </summary>
    private static bool isConfigured = false;

    public static bool IsConfigured()
    {
      return isConfigured;
    }
 
    /// <summary>
    /// Can be called more than once: settings and intervals are re-read each time, but the timer
    /// and worker are created only on the first call. A ServerType other than SMTP or MSGraph
    /// leaves isConfigured unchanged. Interval settings are in seconds, so IntBusy "10" gives a
    /// 10-second busy interval; a non-numeric value makes Parse throw.
    /// </summary>
    internal static void EnableMessaging()
    {
      emailServerType = SettingsManager.GetSetting("Email", "ServerType");
      if (String.IsNullOrEmpty(emailServerType))
      {
        emailServerType = "SMTP";
      }

      switch (emailServerType)
      {
        case "SMTP":
          isConfigured = !String.IsNullOrEmpty(SettingsManager.GetSetting("SMTP", "ServerName"));
          break;
        case "MSGraph":
          isConfigured = !String.IsNullOrEmpty(SettingsManager.GetSetting("MSGraph", "TenantId"));
          break;
      }

      if (!isConfigured)
      {
        Program.WriteToEventLogWarning("Scheduler is not yet configured for sending emails");
      }

      string intBusy = SettingsManager.GetSetting("Messenger", "IntBusy");
      string intIdle = SettingsManager.GetSetting("Messenger", "IntIdle");
      string stuGet = SettingsManager.GetSetting("Messenger", "MaxBlock");

      if (intBusy != String.Empty)
      {
        intervalBusy = TimeSpan.FromSeconds(Double.Parse(intBusy));
      }

      if (intIdle != String.Empty)
      {
        intervalIdle = TimeSpan.FromSeconds(Double.Parse(intIdle));
      }

      if (stuGet != String.Empty)
      {
        maxMessagesToGetAtOneTime = Int32.Parse(stuGet);
      }

      TimerCallback tc = new TimerCallback(Run);

      if (workerTimer == null)
      {
        workerTimer = new Timer(tc);

        worker = new BackgroundWorker();
        worker.DoWork += DoRunAsync;

        // Start the timer after the first tick interval from now
        workerTimer.Change(intervalFirst, intervalNever);
      }
    }

    /// <summary>
    /// The timer callback stops further ticks before starting the worker, so a slow pass cannot be
    /// overtaken by the next tick; DoRunAsync re-arms the timer.
    /// </summary>
    private static void Run(Object state)
    {
      workerTimer.Change(intervalNever, intervalNever);
      // Expensive to starting a new thread, but we don't want to block the main thread that runs the services
      worker.RunWorkerAsync();
    }

    private static void DoRunAsync(object sender, DoWorkEventArgs eventArgs)
    {
      try
      {
        // If more than 240 minutes have passed since the last purge, this pass only purges and
        // sends nothing; sending resumes after the busy interval.
        if (DateTime.Now.Subtract(lastPurgeRun).TotalMinutes > 240)
        {
          PurgeOldBatches();
          lastPurgeRun = DateTime.Now;
          intervalNext = intervalBusy;
        }
        else if (isConfigured)
        {
          Execute(); // This will set the amount it's willing to wait if there are errors, etc.
        }
        else
        {
          intervalNext = intervalIdle; // The email system's unavailable, so don't clog up the logs
        }
        // Re-arms the timer for a single shot; without this the loop would stop after one pass.
        workerTimer.Change(intervalNext, intervalNever);
      }
      catch (Exception e)
      {
        // Any failure in the pass ends up here; the timer is still re-armed, with the idle
        // interval, so the loop keeps running.
        string messageText = Utilities.FormatException(e);
        if (messageText != lastLoggedError)
        {
          lastLoggedError = messageText;
          Program.WriteToEventLogError(messageText);
        }
        workerTimer.Change(intervalIdle, intervalNever);
      }
    }

    private static void PurgeOldBatches()
    {
      // Before the stored SQL runs, its @@@ marker is replaced with the current time in SQL text
      // form.
      string sql = Utilities.GetSQLResource("PurgeOldBatches").Replace("@@@", Utilities.ToSQL(DateTime.Now));
      using (var context = ContextWrapper.NewContext())
      {
        context.Database.ExecuteSqlCommand(sql);
      }
    }

    /// <summary>
    /// Processes one block of ready items in a single context, so all status changes are saved
    /// together. If no item has status R at all, nothing is queried and the busy interval stays. If
    /// R items exist but all are held, the idle interval is chosen.
    /// </summary>
    public static string Execute()
    {
      var altered = new List<int>();
      var commonAttachments = new List<SMTPAttach>();
      var lastBatchId = -1;
      using (var context = ContextWrapper.NewContext())
      {

        intervalNext = intervalBusy; // This will be overridden below (maybe)

        if (context.MessageItems.Any(x => x.Status == "R"))
        {
          // An item is ready when its status is R, it has no HoldOther, and its hold time has
          // passed. Ordering by batch id groups each batch's items, so shared attachments are
          // rebuilt only when the batch changes: batches 3, 3, 7 build them twice.
          var items = context.MessageItems.
                             Include("MessageContents").
                             Include("MessageBatch").
                             Include("MessageBatch.MessageBatchContents").
                             Where(x => 
                                   x.Status == "R" && 
                                   x.HoldOther == null && 
                                   x.HoldUntil < DateTime.Now).
                                   OrderBy(o => o.MessageBatch.MessageBatchId).
                                   Take(maxMessagesToGetAtOneTime).ToList();

          if (items.Count == 0) // Last time around, the queue was empty. No point in running the job frequently until there are messages
          { 
            intervalNext = intervalIdle;
          }
          else
          {
            // After a failed send or a service-stop request, the remaining items are skipped and
            // keep status R for a later pass.
            var abandon = false;

            foreach (var item in items)
            {
              if (!abandon)
              {
                if (item.MessageBatch.MessageBatchId != lastBatchId)
                {
                  commonAttachments = new List<SMTPAttach>();
                  if (item.MessageBatch.MessageBatchContents != null)
                  {
                    commonAttachments.AddRange(item.MessageBatch.MessageBatchContents.Select(x=> new SMTPAttach(x.Name, x.Content)));
                  }
                  lastBatchId = item.MessageBatch.MessageBatchId;
                }

                var status = SendOneItem(item, context, commonAttachments);

                if (status == "F" || ConfigurationManager.ServiceStopping)
                {
                  abandon = true;
                }

                if (status == "F")
                {
                  intervalNext = intervalIdle; // Probably pointless trying again too soon (if it was actually successful)
                }

                // This sleep happens only while no send in this pass has failed, because a failure
                // switches intervalNext to idle.
                if (emailServerType == "MSGraph" && intervalNext == intervalBusy) // We're calling an API to send these, so space them out
                {
                  Thread.Sleep(GraphSpacingMilliseconds);
                }

                if (!altered.Contains(item.MessageBatch.MessageBatchId))
                {
                  altered.Add(item.MessageBatch.MessageBatchId);
                }
              }
            }
          }
          // Statuses are saved first, so the batch recalculations run after the new item states
          // are written.
          context.SaveChanges();
          if (altered.Count > 0)
          {
            foreach (var alteredId in altered)
            {
              MessagesManager.RecalcMessageBatch(alteredId);
            }
          }
        }
      }
      return string.Empty;
    }
    /// <summary>
    /// Sends one item and writes the outcome onto the tracked entity: P with null text on success,
    /// or F with the transport's error text. If anything throws, such as an item with no Usage B
    /// content, the result is F with the exception message prefixed by *. Returns the same status
    /// code.
    /// </summary>
    private static string SendOneItem(MessageItem item, Context context, List<SMTPAttach> commonAttachments)
    {
      string status = string.Empty;
      try
      {
        string senderAddress = item.MessageBatch.SenderAddress;
        string senderDisplay = item.MessageBatch.SenderDisplay;
        string recipientsTo = item.RecipientsTo;
        string recipientsCC = item.RecipientsCC;
        string subject = item.Subject;
        string transport = item.MessageBatch.Transport;
        string priority = item.MessageBatch.Priority;
        string bodyText = Encoding.UTF8.GetString((item.MessageContents.First(x => x.Usage == "B")).Content);
        string error = null;

        List<SMTPAttach> attachments = new List<SMTPAttach>();

        attachments.AddRange(commonAttachments);

        // Note that if there are any common attachments, they're there !first!, so doesn't matter what order we add the ones for this email
        foreach (MessageContent content in item.MessageContents.Where(x => x.Usage == "A"))
        {
          SMTPAttach att = new SMTPAttach();
          att.DesiredFilename = content.Name;

          // For the file format, the stored bytes are UTF-8 text of the form file:<path>. The
          // prefix is cut off and the file is read at send time, so a missing file fails the item.
          if (content.DesiredFormat == "file")
          {
            string localFile = Encoding.UTF8.GetString(content.Content);
            byte[] fileContents = File.ReadAllBytes(localFile.Substring("file:".Length));

            // This PDF test checks the file path, while the other branch checks the attachment
            // Name.
            if (content.Password != null && localFile.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase)) 
            {
              fileContents = ApplyPDFPassword(fileContents, content.Password);
            }

            att.BinaryContent = fileContents;
          }
          else // Doesn't matter what the format of the attachment is, it's added as a binary attachment
          {
            if (content.Password != null && content.Name.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase)) 
            {
              att.BinaryContent = ApplyPDFPassword(content.Content, content.Password);
            }
            else
            {
              att.BinaryContent = content.Content;
            }
          }
          attachments.Add(att);
        }

        if (emailServerType == "SMTP")
        {
          using (var client = new Transport_SMTP())
          {
            error = client.SendMessage(senderAddress, senderDisplay, recipientsTo, recipientsCC, subject, bodyText, priority, attachments);
          }
        }

        if (emailServerType == "MSGraph")
        {
          using (var client = new Transport_MSGraph())
          {
            error = client.SendMessage(senderAddress, senderDisplay, recipientsTo, recipientsCC, subject, bodyText, priority, attachments);
          }
        }

        if (string.IsNullOrEmpty(error))
        {
          status = "P"; // (Tentatively) Successful send
          error = null;
        }
        else
        {
          status = "F"; // Failed send
        }
        item.Status = status;
        item.StatusText = error;
        item.LastUpdate = DateTime.Now;
      }
      catch (Exception e)
      {
        status = "F";
        item.Status = status;
        item.LastUpdate = DateTime.Now;
        item.StatusText = "*" + e.Message;
      }
      return status;
    }

    /// <summary>
    /// Encrypts the PDF with a user password that DeCrypt recovers from the stored value, with no
    /// owner password, and grants only the printing and screen-reader permissions. The DeCrypt key
    /// is the first six characters of the text form of Math.E times 10^10.
    /// </summary>
    private static byte[] ApplyPDFPassword(byte[] attachContents, string pdfPassword)
    {
      MemoryStream outputPdf = new MemoryStream();
      PdfEncryptor.Encrypt(new PdfReader(attachContents), outputPdf, true, DeCrypt((Math.E * 10000000000).ToString().Substring(0, 6), pdfPassword), (string)null, PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_SCREENREADERS);
      return outputPdf.ToArray();
    }

    /// <summary>
    /// Stream-cipher decode: a 256-entry permutation is shuffled using the key repeated cyclically.
    /// Each pair of hex digits in the text is then parsed as a byte and XORed with the next
    /// keystream byte to give one character. The output is half the input length, so 6 hex digits
    /// give 3 characters. An odd-length text makes Substring throw, and an empty key divides by
    /// zero.
    /// </summary>
    internal static string DeCrypt(string key, string text)
    {
      int[] arrBox = new int[256];

      int[] arrkey = new int[256];
      int lenkey = key.Length;
      int i, u, n, t;

      for (int tows = 0; tows < 256; tows++)
      {
        arrkey[tows] = key[tows % lenkey];
        arrBox[tows] = tows;
      }
      i = 0;
      for (int tows = 0; tows < 256; tows++)
      {
        i = (i + arrBox[tows] + arrkey[tows]) % 256;
        int temp = arrBox[tows];
        arrBox[tows] = arrBox[i];
        arrBox[i] = temp;
      }
      u = 0;
      n = 0;
      t = 0;
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      for (int b = 0; b < text.Length; b += 2)
      {
        u = (u + 1) % 256;
        n = (n + arrBox[u]) % 256;
        int temp = arrBox[u];
        arrBox[u] = arrBox[n];
        arrBox[n] = temp;
        t = arrBox[(arrBox[u] + arrBox[n]) % 256];

        int i10 = Convert.ToInt32(text.Substring(b, 2), 16) ^ t;
        sb.Append(Convert.ToChar(i10));
      }
      return sb.ToString();
    }

  }
}

/*
 * Exercises scheduler messaging end to end through the WCF client of the shared ServiceFixture.
 * Tests save settings and create batches from control XML and named content. They then poll batch
 * status counts until the background messenger is done and inspect what arrived. SMTP sends land
 * in the in-process SmtpSink, whose raw DATA is parsed with MimeKit. Graph sends are read back as
 * MIME files written into the graph receiver's Folder. Both receivers are static and outlive each
 * test, so the constructor re-saves the transport settings and empties the sink's queue before
 * every test.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using MimeKit;
using Pegasus.Scheduler.EF;
using Pegasus.Scheduler.Messaging;
using Pegasus.Scheduler.Stubs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Pegasus.Scheduler.Tests
{
    /// <summary>
    /// Puts the class in the "Service" collection, so it shares the one ServiceFixture and xUnit
    /// runs it in series with the collection's other classes.
    /// </summary>
    [Collection("Service")]
    public class MessagingTests
    {
        /// <summary>
        /// Inline image data used both in a data: URI inside HTML bodies and, decoded, as the bytes
        /// of a cid image file.
        /// </summary>
        private const string Jpeg = "/9j/4AAQSkZJRgABAQEASABIAAD/2wBDAP//////////////////////////////////////////////////////////////////////////////////////wgALCAABAAEBAREA/8QAFBABAAAAAAAAAAAAAAAAAAAAAP/aAAgBAQABPxA=";
        /// <summary>
        /// Static, so one listener and one port serve every test in the class.
        /// </summary>
        private static readonly SmtpSink smtp = new SmtpSink();
        private static readonly MSGraphStandIn graph = new MSGraphStandIn(FreePort(), "tenant1", "app1", "secret1",
            new Dictionary<string, string> { { "sales@firm.test", "user-42" } }, Path.Combine(Path.GetTempPath(), "graph-" + Guid.NewGuid().ToString("N")));
        /// <summary>
        /// A send time far in the future, so a batch created with it stays unsent for the whole
        /// test.
        /// </summary>
        private const string Later = "01/01/2099 00:00:00";
        private readonly ServiceFixture service;

        public MessagingTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit builds a new instance per test, so these saves undo any transport or port
            // change that an earlier test left behind.
            Save("SMTP", "ServerName", "127.0.0.1");
            Save("SMTP", "Port", smtp.Port.ToString());
            Save("MSGraph", "TenantId", "tenant1");
            Save("MSGraph", "AppId", "app1");
            Save("MSGraph", "ClientSecret", "secret1");
            Save("MSGraph", "Endpoint", graph.Endpoint);
            Save("Messenger", "IntBusy", "1");
            Save("Messenger", "IntIdle", "1");
            Save("Email", "ServerType", "SMTP");
            // The sink is shared, so its queue is replaced here; Received() then sees only this
            // test's messages.
            smtp.Messages = new ConcurrentQueue<string>();
        }

        [Fact]
        public void CreatedMessagesAreSentBySmtpWithMergeAttachmentsAndImages()
        {
            string pdf = WritePdf();
            string note = Path.Combine(service.DataPath, "note.htm");
            File.WriteAllText(note, "<p>Terms for @@Name@@</p>");
            var contents = new Dictionary<string, string>
            {
                { "Body", $"<html><body><p>Dear @@Name@@, your code is @@Code@@</p><img src=\"data:image/jpeg;base64,{Jpeg}\"></body></html>" },
                { "Note", "Note for @@Name@@" },
            };
            // Item A1 sends to two Add addresses split on ';' and carries an encrypted @@Code@@
            // value. Its two html attachments are merged, and its pdf and file attachments are
            // taken as they are. Item B2 overrides the batch subject with its own.
            string to = "<To ref=\"A1\"><Add>a@x.test;b@x.test</Add><CC>c@x.test</CC><Sub tag=\"@@Name@@\">Alice</Sub>" +
                $"<Sub tag=\"@@Code@@\">{Encrypt("S3cret")}</Sub>" +
                Attach("html", "html", "cont:Note", "note.html", "1") + Attach("html", "html", "file:" + note, "terms.html", "1") +
                Attach("pdf", "pdf", "file:" + pdf, "doc.pdf") + Attach("file", "file", "file:" + pdf, "copy.pdf") + "</To>" +
                "<To ref=\"B2\"><Add>d@x.test</Add><Subject>For Bob</Subject><Sub tag=\"@@Name@@\">Bob</Sub></To>";

            // Passing "@@Code@@" as the Decrypt value makes the messenger decrypt that tag, which
            // turns the hex from Encrypt back into "S3cret" in the body.
            int batch = Create(Control("H", to, "@@Code@@"), contents);
            // Reaches "0,0,2,0,0" once both items are counted in the third field, the field these
            // tests wait on after good sends.
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,2,0,0");

            MimeMessage alice = Received().Single(m => m.Subject == "Statement");
            Assert.Equal(new[] { "a@x.test", "b@x.test" }, alice.To.Mailboxes.Select(x => x.Address));
            Assert.Equal("c@x.test", alice.Cc.Mailboxes.Single().Address);
            Assert.Equal(XMessagePriority.Highest, alice.XPriority);
            Assert.Contains("Dear Alice, your code is S3cret", alice.HtmlBody);
            // Inline images travel as attachments whose names start with "Cid-", so they are
            // filtered out. A part without a disposition file name falls back to its Content-Type
            // name.
            Assert.Equal(new[] { "note.html", "terms.html", "doc.pdf", "copy.pdf" }, alice.Attachments.Select(x => x.ContentDisposition?.FileName ?? x.ContentType.Name).Where(x => !x.StartsWith("Cid-")));
            Assert.Equal("Note for Alice", Text(alice, "note.html"));
            Assert.Contains("<p>Terms for Alice</p>", Text(alice, "terms.html"));
            // Takes the hex content id that replaced the data: URI in the body; the next assertion
            // checks that a body part carries that id.
            string cid = System.Text.RegularExpressions.Regex.Match(alice.HtmlBody, "src=\"cid:([0-9A-F]+)\"").Groups[1].Value;
            Assert.Contains(alice.BodyParts, p => p.ContentId == cid);
            Assert.Contains("Dear Bob", Received().Single(m => m.Subject == "For Bob").HtmlBody);

            // The same inline image in a later batch: the first send has let go of its file.
            batch = Create(Control("N", "<To ref=\"A2\"><Add>a2@x.test</Add></To>"), contents);
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,1,0,0");
            // The second batch's message must carry a part with the same content id as the first
            // batch's message.
            Assert.Contains(Received().Single(m => m.To.Mailboxes.First().Address == "a2@x.test").BodyParts, p => p.ContentId == cid);
        }

        [Fact]
        public void MessengerSendsByGraphWithCommonAttachmentsAndPdfPassword()
        {
            // Only this test switches to Graph; the next test's constructor sets SMTP again.
            Save("Email", "ServerType", "MSGraph");
            // The password is passed through Encrypt, and the messenger must lock the attached PDF
            // with "Pw1".
            string to = "<To ref=\"G1\"><Add>e@x.test</Add><CC>f@x.test</CC>" + Attach("pdf", "pdf", "file:" + WritePdf(), "locked.pdf", "0", Encrypt("Pw1")) + "</To>";
            // Snapshots the folder so the file for this send can be found by set difference.
            string[] before = Directory.GetFiles(graph.Folder);
            // The byte dictionary goes through CreateMessages2 as a common attachment for every
            // item, and reaches the message as common.txt.
            int batch = Create(Control("L", to, sender: "sales@firm.test"), new Dictionary<string, string> { { "Body", "<p>Hi</p>" } },
                new Dictionary<string, byte[]> { { "common.txt", Encoding.UTF8.GetBytes("shared") } });
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,1,0,0");

            string sent = Directory.GetFiles(graph.Folder).Except(before).Single();
            Assert.StartsWith("user-42-", Path.GetFileName(sent));
            MimeMessage message = MimeMessage.Load(sent);
            Assert.Equal("f@x.test", message.Cc.Mailboxes.Single().Address);
            // Control priority "L" becomes X-Priority Low; "H" in the first test became Highest.
            Assert.Equal(XMessagePriority.Low, message.XPriority);
            Assert.Equal("shared", Text(message, "common.txt"));
            byte[] locked = Bytes(message, "locked.pdf");
            // Opening without the password must fail, and opening with "Pw1" must succeed and
            // report encryption.
            Assert.Throws<BadPasswordException>(() => new PdfReader(locked));
            Assert.True(new PdfReader(locked, Encoding.ASCII.GetBytes("Pw1")).IsEncrypted());

            // Sends to the Graph API are spaced out.
            before = Directory.GetFiles(graph.Folder);
            batch = Create(Control("N", "<To ref=\"G2\"><Add>g@x.test</Add></To><To ref=\"G3\"><Add>h@x.test</Add></To>", sender: "sales@firm.test"), new Dictionary<string, string> { { "Body", "<p>Hi</p>" } });
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,2,0,0");
            DateTime[] times = Directory.GetFiles(graph.Folder).Except(before).Select(File.GetLastWriteTime).OrderBy(t => t).ToArray();
            // The two new files must have been written more than 1.5 seconds apart.
            Assert.True((times[1] - times[0]).TotalSeconds > 1.5);
        }

        [Fact]
        public void BatchQueriesAndResendFollowTheItemStatuses()
        {
            // A port taken from FreePort has no listener, so every SMTP send in this batch fails.
            Save("SMTP", "Port", FreePort().ToString());
            int batch = Create(Control("N", "<To ref=\"Q1\"><Add>q@x.test</Add></To>"), new Dictionary<string, string> { { "Body", "<p>Q</p>" } });
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,0,1,0");
            // Details read as a dd/MM/yyyy HH:mm:ss time, then the status letter F, then '*' and
            // the failure text.
            Assert.Matches(@"^\d\d/\d\d/\d{4} \d\d:\d\d:\d\dF\*.+", service.Client.GetItemDetails(batch, "Q1"));
            Assert.Equal("Q1", service.Client.GetBatchItems(batch, "F"));
            // ResendMessages takes "batch,reference" and answers an empty string here.
            Assert.Equal(string.Empty, service.Client.ResendMessages(batch + ",Q1"));
            Assert.Equal("0,0,0,1,0", service.Client.GetBatchStatusCounts(batch)); // only passed items are sent again

            // Back to the sink's port, so this second batch sends.
            Save("SMTP", "Port", smtp.Port.ToString());
            batch = Create(Control("N", "<To ref=\"Q2\"><Add>q@x.test</Add></To>"), new Dictionary<string, string> { { "Body", "<p>Q</p>" } });
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,1,0,0");
            Assert.Equal("*No items of that status in that batch", service.Client.GetBatchItems(batch, "F"));
            Assert.Equal("*Unknown reference in that batch", service.Client.GetItemDetails(batch, "ZZ"));
            Assert.Equal("*Unknown batch", service.Client.GetBatchStatusCounts(-5));
            // Resending a sent item moves it at once into the second count, as the next line
            // shows, and the messenger then sends it a second time.
            service.Client.ResendMessages(batch + ",Q2");
            Assert.Equal("0,1,0,0,0", service.Client.GetBatchStatusCounts(batch));
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,1,0,0");
            // One message from the first send and one from the resend.
            Assert.Equal(2, Received().Count(m => m.To.Mailboxes.Single().Address == "q@x.test"));
        }

        [Fact]
        public void CreationErrorsNameTheItemOrTheControlNode()
        {
            var contents = new Dictionary<string, string> { { "Body", "<p>x</p>" } };
            // N1 has a CC but no Add, so creating it fails. N2 is still created, and its When of
            // Later keeps it unsent.
            string result = service.Client.CreateMessages(Control("N", "<To ref=\"N1\"><CC>c@x.test</CC></To><To ref=\"N2\"><Add>n@x.test</Add></To>", when: Later), contents);
            // The result is the batch id, '|', then the failing item reference with its error and
            // the step in brackets.
            Assert.Matches(@"^\d+\|N1,ToAdd must be specified \(Setting CC address\)$", result);
            // The created item N2 stays in status "R" because its send time has not come.
            Assert.Equal("N2", service.Client.GetBatchItems(int.Parse(result.Split('|')[0]), "R"));
            // With no Subject node the whole control fails. The batch id is -1 and the reference
            // before the comma is empty.
            Assert.Equal("-1|,Problem while reading xml for /Control/Subject. Node does not exist. (Reading control XML main values)",
                service.Client.CreateMessages(Control("N", "").Replace("<Subject>Statement</Subject>", ""), contents));
        }

        [Fact]
        public void ContentToConvertFailsAtTheLicenceRefusal()
        {
            // Type pdf from an html source means the content must be converted before it can be
            // attached.
            string to = "<To ref=\"T1\"><Add>t@x.test</Add>" + Attach("pdf", "html", "cont:Doc", "doc.pdf") + "</To>";
            int batch = Create(Control("N", to), new Dictionary<string, string> { { "Body", "<p>x</p>" }, { "Doc", "<p>report</p>" } });
            // Checked right after creation, before the messenger picks the item up, the single
            // item is in the first count.
            Assert.Equal("1,0,0,0,0", service.Client.GetBatchStatusCounts(batch));
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "0,0,0,1,0");
            Assert.Contains("FFailure to convert one or more items of content for the message:", service.Client.GetItemDetails(batch, "T1"));

            // Calls the converter directly to show the reason the item failed.
            string refusal = service.Client.ConvertFile("<html><body><img src=\"data:image/jpeg;base64," + Jpeg + "\"></body></html>", Path.Combine(service.DataPath, "out.pdf"));
            Assert.Contains("licence refused", refusal);
        }

        [Fact]
        public void ExpiredBatchesArePurged()
        {
            // Later keeps the batch unsent, so only the purge can remove it.
            int batch = Create(Control("N", "<To ref=\"P1\"><Add>p@x.test</Add></To>", when: Later),
                new Dictionary<string, string> { { "Body", "<p>x</p>" } });
            using (Context context = ContextWrapper.NewContext())
            {
                // Moves the batch expiry into the past through the EF context that the service
                // itself reads.
                context.MessageBatches.Find(batch).ExpiryDate = DateTime.Now.AddDays(-1);
                context.SaveChanges();
            }
            // Sets the private static lastPurgeRun a day back through reflection, so the
            // messenger's next check treats a purge as due.
            typeof(BackgroundMessenger).GetField("lastPurgeRun", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.AddDays(-1));
            WaitFor(() => service.Client.GetBatchStatusCounts(batch), "*Unknown batch");
        }

        [Fact]
        public void TestEmailSettingsSendByEachTransport()
        {
            // Positional form: server, port, user name, password and an SSL flag. "1" means the
            // test mail was sent.
            Assert.Equal("1", service.Client.TestEmailSettings("me@x.test", "Me", "Test 1", "you@x.test", "<p>t</p>", "127.0.0.1", smtp.Port, "", "", false));
            var settings = new Dictionary<string, string> { { "Transport", "SMTP" }, { "ServerName", "127.0.0.1" }, { "Port", smtp.Port.ToString() }, { "UserName", "" }, { "Password", "" }, { "SSL", "False" } };
            Assert.Equal("1", service.Client.TestEmailSettings2("me@x.test", "Me", "Test 2", "you@x.test", "<p>t</p>", settings));
            // Waits for the sends from both the positional call and the dictionary call.
            WaitFor(() => Received().Count(m => m.Subject.StartsWith("Test ")), 2);
            settings["ServerName"] = "";
            // An empty ServerName is refused before any connection is made.
            Assert.Equal("*No email server defined. ", service.Client.TestEmailSettings2("me@x.test", "Me", "Test 3", "you@x.test", "<p>t</p>", settings));

            settings = new Dictionary<string, string> { { "Transport", "MSGraph" }, { "TenantId", "tenant1" }, { "AppId", "app1" }, { "ClientSecret", "secret1" } };
            string[] before = Directory.GetFiles(graph.Folder);
            // With Graph settings the test mail lands as a file in the graph Folder.
            Assert.Equal("1", service.Client.TestEmailSettings2("sales@firm.test", "Sales", "Graph test", "you@x.test", "<p>t</p>", settings));
            Assert.Contains("Subject: Graph test", File.ReadAllText(Directory.GetFiles(graph.Folder).Except(before).Single()));
            // The From address has no user mapping in the graph receiver, so the send is refused.
            Assert.Equal("*Unknown From Email Address.", service.Client.TestEmailSettings2("nobody@firm.test", "", "Graph test", "you@x.test", "<p>t</p>", settings));
            settings["ClientSecret"] = "wrong";
            Assert.Equal("*Unable to authenticate. Are the settings correct?", service.Client.TestEmailSettings2("sales@firm.test", "", "s", "you@x.test", "<p>t</p>", settings));
            settings["Transport"] = "Fax";
            Assert.Equal("*Unknown transport for emails", service.Client.TestEmailSettings2("sales@firm.test", "", "s", "you@x.test", "<p>t</p>", settings));
        }

        [Fact]
        public void FailedTaskEmailAttachesTheLogUnlessTooBig()
        {
            // Each entry is split on '=' into setting name and value; none of the values contains
            // '='.
            foreach (var s in new[] { "Enabled=1", "FromEmailName=Ops & Co", "FromEmailAddress=ops@x.test", "ToEmailAddress=admin@x.test;boss@x.test", "HighPriority=1", "AttachLogFile=1", "AttachmentMaxMB=1" })
                Save("FailedTaskEmail", s.Split('=')[0], s.Split('=')[1]);
            string log = "start\n\nstep <1>\nfailed";
            Failed("Nightly", log);
            // 300000 copies of "line" joined by newlines come to 1,499,999 bytes, over the 1 MB
            // AttachmentMaxMB limit.
            Failed("Huge", string.Join("\n", Enumerable.Repeat("line", 300000)));
            Save("FailedTaskEmail", "AttachLogFile", "0");
            Failed("Plain", log);
            // The constructor does not reset this group, so it is switched off here once the three
            // mails are sent.
            Save("FailedTaskEmail", "Enabled", "0");

            WaitFor(() => Received().Count(m => m.Subject.StartsWith("Scheduler Task Failed")), 3);
            // The subject joins the task name and the task description with en dashes.
            MimeMessage nightly = Received().Single(m => m.Subject == "Scheduler Task Failed – Nightly – Run <1>");
            Assert.Equal("Ops & Co", nightly.From.Mailboxes.Single().Name);
            Assert.Equal(2, nightly.To.Count);
            Assert.Equal(XMessagePriority.Highest, nightly.XPriority);
            // The body HTML-encodes the log and turns each newline into <BR>: "step <1>\nfailed"
            // becomes "step &lt;1&gt;<BR>failed".
            Assert.Contains("step &lt;1&gt;<BR>failed", nightly.HtmlBody);
            Assert.Equal(log, Text(nightly, "TaskLog.txt"));
            MimeMessage huge = Received().Single(m => m.Subject.Contains("Huge"));
            // The huge log is left off, and the body says it is too big.
            Assert.Empty(huge.Attachments);
            Assert.Contains("too big", huge.HtmlBody);
            MimeMessage plain = Received().Single(m => m.Subject.Contains("Plain"));
            Assert.Empty(plain.Attachments);
            // With AttachLogFile off, the log is not attached and there is no size note either.
            Assert.DoesNotContain("too big", plain.HtmlBody);
        }

        [Theory]
        [InlineData("H", MailPriority.High)]
        [InlineData("L", MailPriority.Low)]
        [InlineData(null, MailPriority.Normal)]
        public void PrepareMessageSplitsRecipientsSetsPriorityAndLinksCidImages(string priority, MailPriority expected)
        {
            // PrepareMessage finds cid:ABC1 as the file Cid-ABC1.jpg in the Images working folder,
            // so the file is written once if it is absent.
            string image = Path.Combine(Utilities.GetWorkingPath("Images"), "Cid-ABC1.jpg");
            if (!File.Exists(image)) File.WriteAllBytes(image, Convert.FromBase64String(Jpeg));
            using (var mail = new MailMessage())
            {
                // The To list uses "; " and the CC list uses ";". Both must split into separate
                // addresses.
                MessageUtilities.PrepareMessage("me@x.test", "", "a@x.test; b@x.test", "c@x.test;d@x.test", "S", "<img src=\"cid:ABC1\"><img src=\"x.png\">", priority, null, mail);
                Assert.Equal(new[] { "a@x.test", "b@x.test" }, mail.To.Select(x => x.Address));
                Assert.Equal(2, mail.CC.Count);
                Assert.Equal(expected, mail.Priority);
                // Only the cid reference becomes an attachment, with content id ABC1. The plain
                // x.png source does not.
                Assert.Equal("ABC1", mail.Attachments.Single().ContentId);
            }
        }

        private void Failed(string name, string log)
        {
            // SendEmail reads the FailedTaskEmail settings the test saved through the service.
            new FailedTaskEmail { TaskName = name, TaskDescription = "Run <1>", TaskType = "UDS", Owner = "ANN", Started = DateTime.Now, Finished = DateTime.Now, LogText = log }.SendEmail();
        }

        private int Create(string control, Dictionary<string, string> contents, Dictionary<string, byte[]> binary = null)
        {
            // Binary attachments need CreateMessages2; otherwise the plain CreateMessages is used.
            string result = binary == null ? service.Client.CreateMessages(control, contents) : service.Client.CreateMessages2(control, contents, binary);
            // A good result is only the batch id. Anything else fails the test with the returned
            // text as the message.
            Assert.True(int.TryParse(result, out int batch), result);
            return batch;
        }

        private static string Control(string priority, string toList, string decrypt = "", string sender = "me@x.test", string when = "ASAP")
        {
            // Every batch has the subject "Statement" and takes its body from the content named
            // "Body" with merging on. The creation-error test removes the Subject node to make
            // reading fail.
            return $"<Control><Transport>E</Transport><Priority>{priority}</Priority><Decrypt>{decrypt}</Decrypt><When>{when}</When><Subject>Statement</Subject>" +
                $"<Sender><Origin>Tests</Origin><Add>{sender}</Add><Display>Me</Display></Sender><Body type=\"html\" source=\"cont:Body\" merge=\"1\"/><ToList>{toList}</ToList></Control>";
        }

        private static string Attach(string type, string sourceType, string source, string name, string merge = "0", string password = null)
        {
            // The password attribute is written only when a password is given.
            return $"<Attach type=\"{type}\" sourcetype=\"{sourceType}\" source=\"{source}\" merge=\"{merge}\" name=\"{name}\"" + (password == null ? "" : $" password=\"{password}\"") + "/>";
        }

        /// <summary>The client's side of the messenger's tag cipher: DeCrypt is symmetric.</summary>
        private static string Encrypt(string text)
        {
            // Each character becomes two uppercase hex digits, so "S3" becomes "5333".
            string Hex(string s) => string.Concat(s.Select(c => ((int)c).ToString("X2")));
            // The first six characters of the formatted product, "271828", are passed as DeCrypt's
            // first argument. The hex output of DeCrypt is hex-encoded once more.
            return Hex(BackgroundMessenger.DeCrypt((Math.E * 10000000000).ToString().Substring(0, 6), Hex(text)));
        }

        private string WritePdf()
        {
            // A unique name under the fixture's DataPath, so repeated calls never collide.
            string path = Path.Combine(service.DataPath, Guid.NewGuid().ToString("N") + ".pdf");
            using (var stream = File.Create(path))
            {
                var document = new Document();
                PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph("Statement"));
                // Closing the document finishes the PDF into the stream before the using block
                // disposes it.
                document.Close();
            }
            return path;
        }

        private void Save(string group, string name, string value) => service.Client.SaveSetting(group, name, value);

        private static List<MimeMessage> Received() =>
            smtp.Messages.Select(m => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m)))).ToList();

        private static byte[] Bytes(MimeMessage message, string name)
        {
            // Matches only MIME leaf parts by file name and throws unless exactly one matches.
            var part = (MimePart)message.Attachments.Single(x => x is MimePart p && p.FileName == name);
            using (var memory = new MemoryStream())
            {
                // DecodeTo undoes the transfer encoding, such as base64, so the caller gets the
                // raw attachment bytes.
                part.Content.DecodeTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Strips a leading byte-order mark, so text attachments compare equal to plain strings.
        /// </summary>
        private static string Text(MimeMessage message, string name) => Encoding.UTF8.GetString(Bytes(message, name)).TrimStart('\uFEFF');

        private static void WaitFor<T>(Func<T> value, T expected)
        {
            // Polls every 250 ms for up to 45 seconds and stops early once the value matches.
            for (DateTime end = DateTime.Now.AddSeconds(45); DateTime.Now < end && !Equals(value(), expected); Thread.Sleep(250)) { }
            // Asserting on a fresh read makes a timeout fail with the last value seen.
            Assert.Equal(expected, value());
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port. The port is read back and the
            // listener stopped, so nothing answers on it afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>A plain SMTP receiver on 127.0.0.1 that keeps each message's DATA as sent.</summary>
    internal class SmtpSink
    {
        /// <summary>
        /// Port 0 gives an OS-chosen port, which Port reads after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            listener.Start();
            // A background thread serves one client at a time. An IOException from a dropped
            // connection is swallowed so the loop keeps accepting.
            new Thread(() => { while (true) try { Serve(listener.AcceptTcpClient()); } catch (IOException) { } }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                // Sends a greeting first, as SMTP clients expect before they send any command.
                writer.WriteLine("220 sink");
                for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                {
                    // Every command other than DATA is answered 250, so any sender and recipients
                    // are accepted.
                    if (!line.StartsWith("DATA")) { writer.WriteLine("250 OK"); continue; }
                    writer.WriteLine("354 go on");
                    var data = new StringBuilder();
                    // Reads up to the lone "." line, removes the leading dot that SMTP
                    // dot-stuffing adds, and joins lines with CRLF.
                    for (line = reader.ReadLine(); line != "." && line != null; line = reader.ReadLine())
                        data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                    Messages.Enqueue(data.ToString());
                    writer.WriteLine("250 queued");
                }
                writer.WriteLine("221 bye");
            }
        }
    }
}

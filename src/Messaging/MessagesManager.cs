/*
 * Turns an XML control document into a stored batch of messages, and answers later status queries
 * about those batches. CreateMessages reads the batch-wide settings, loads a default body and
 * moves embedded JPEG images out to files. It then adds one batch row and its shared binary
 * contents, and CreateMessageItem adds one item, with body and attachment contents, for each
 * ToList child; everything goes into one context that is saved at the end. Errors are collected
 * rather than thrown, and each is tagged with the static Stage text set before every step. After
 * saving, RecalcMessageBatch refreshes the batch counts in a separate context; the remaining
 * methods handle resending, file conversion and reporting.
 */
using Newtonsoft.Json;
using Pegasus.Scheduler.EF;
using Pegasus.Scheduler.Transformation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Pegasus.Scheduler.Messaging
{
    internal static class MessagesManager
    {
        #region Local properties
        /// <summary>
        /// Error record for one message reference, with an empty reference for batch-level
        /// failures. ToString gives "reference,text", which string.Join uses when it builds the
        /// CreateMessages reply.
        /// </summary>
        private struct CreationError
        {
            public string Reference;
            public string ErrorText;
            public CreationError(string reference, string errorText)
            {
                Reference = reference;
                ErrorText = errorText;
            }
            public override string ToString()
            {
                return this.Reference + "," + this.ErrorText;
            }
        }
        /// <summary>
        /// Counter that names ConvertFile's temporary folders. Because it is static, successive
        /// calls get 00000000, 00000001 and so on, wrapping back to zero past 99999999.
        /// </summary>
        private static long uniqueId = 0;

        /// <summary>
        /// Static description of the current step, shared by every method here. Catch blocks append
        /// it in brackets, for example "Problem while reading xml for /Control/Transport. Node does
        /// not exist. (Reading control XML main values)".
        /// </summary>
        private static string stageValue;

        private static string Stage
        {
            get
            {
                return stageValue;
            }
            set
            {
                stageValue = value;
            }
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Switches on background transformation and then background messaging.
        /// </summary>
        internal static void Start()
        {
            BackgroundTransformer.EnableTransformations();
            BackgroundMessenger.EnableMessaging();
        }

        /// <summary>
        /// Returns the new batch number alone on success, or the number followed by "|"-separated
        /// "reference,error" entries. For example, a Retain of 0 gives "-1|,Retain days is out of
        /// range (Reading control XML main values)". Failures of single items are recorded while
        /// the rest of the batch is still saved.
        /// </summary>
        internal static string CreateMessages(string controlXML, Dictionary<string, string> contents, Dictionary<string, byte[]> binaryContents)
        {
            char[] sep = { ',' };
            int createdBatchNumber = -1;

            XmlDocument controlDoc = new XmlDocument();
            List<CreationError> creationErrors = new List<CreationError>();
            Stage = "Loading control XML";
            try
            {
                controlDoc.LoadXml(controlXML);

                Stage = "Reading control XML main values";
                // TrapSelectSingleNode throws when an element is missing, so Transport, Priority,
                // When, Subject, the three Sender parts, Body and ToList are required; Retain and
                // Decrypt are optional.
                String transport = controlDoc.TrapSelectSingleNode("/Control/Transport").InnerText;
                String priority = controlDoc.TrapSelectSingleNode("/Control/Priority").InnerText;
                Int32 retainDays = 32;
                if (controlDoc.SelectSingleNode("/Control/Retain") != null)
                {
                    // Retain defaults to 32 days. A non-numeric value fails Int32.Parse, and any
                    // value outside 1 to 10000 is rejected.
                    retainDays = Int32.Parse(controlDoc.SelectSingleNode("/Control/Retain").InnerText);
                }
                if (retainDays < 1 || retainDays > 10000) throw new Exception("Retain days is out of range");

                String decryptTagsText = String.Empty;
                if (controlDoc.SelectSingleNode("/Control/Decrypt") != null)
                {
                    decryptTagsText = controlDoc.SelectSingleNode("/Control/Decrypt").InnerText;
                }
                // Decrypt holds a comma-separated tag list with blank entries dropped; for
                // example, "#A,,#B" gives #A and #B. The values of these tags are decrypted before
                // substitution.
                List<String> decryptTags = decryptTagsText.Split(sep, StringSplitOptions.RemoveEmptyEntries).ToList();

                String whenAsText = controlDoc.TrapSelectSingleNode("/Control/When").InnerText;
                // ASAP and user: values both hold until now, and user: text is also kept whole in
                // whenOther. Any other value must match dd/MM/yyyy HH:mm:ss exactly, or ParseExact
                // throws.
                DateTime whenTime = (whenAsText == "ASAP" || whenAsText.StartsWith("user:")) ? DateTime.Now : DateTime.ParseExact(whenAsText, "dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                string whenOther = whenAsText.StartsWith("user:") ? whenAsText : null;
                String defaultSubject = controlDoc.TrapSelectSingleNode("/Control/Subject").InnerText;

                String senderOrigin = controlDoc.TrapSelectSingleNode("/Control/Sender/Origin").InnerText;
                String senderAddress = controlDoc.TrapSelectSingleNode("/Control/Sender/Add").InnerText;
                String senderDisplay = controlDoc.TrapSelectSingleNode("/Control/Sender/Display").InnerText;
                var nodBody = controlDoc.TrapSelectSingleNode("/Control/Body");
                String defaultBodyType = nodBody.TrapGetAttribute("type").ToLower();
                String defaultBodyTempSource = nodBody.TrapGetAttribute("source");
                String defaultBodyMerge = nodBody.TrapGetAttribute("merge");
                // This runs only after every required node has been read. A missing sender element
                // therefore becomes an error entry, while an empty address returns this '*'
                // message with no batch number.
                if (senderAddress == string.Empty) return "*Sender address is required.";

                Stage = "Getting body text";
                String defaultBodyText = nodBody.InnerText;
                // A source of cont:<key> takes the body from the contents dictionary, file:<path>
                // reads that file, and any other source keeps the Body element's text. An unknown
                // key throws KeyNotFoundException, which the outer catch reports.
                if (defaultBodyTempSource.StartsWith("cont:"))
                {
                    defaultBodyText = contents[defaultBodyTempSource.Substring(5)];
                }
                else if (defaultBodyTempSource.StartsWith("file:"))
                {
                    defaultBodyText = File.ReadAllText(defaultBodyTempSource.Substring(5));
                }

                //Extract any embedded images
                Stage = "Extracting embedded images from body text";
                // Rewrites JPEG data URIs in the default body to cid links, and those in the
                // contents dictionary to Img- file names, so later cont: lookups see the rewritten
                // HTML.
                ProcessImages(contents, ref defaultBodyText);

                Stage = "Opening database";
                using (Context context = ContextWrapper.NewContext())
                {
                    // Change detection is off, so each new entity below is explicitly marked
                    // Added.
                    context.Configuration.AutoDetectChangesEnabled = false;

                    Stage = "Creating messageBatch";
                    MessageBatch messageBatch = new MessageBatch();
                    messageBatch.Origin = senderOrigin;
                    messageBatch.SenderAddress = senderAddress;
                    messageBatch.SenderDisplay = senderDisplay;
                    messageBatch.Transport = transport;
                    messageBatch.CreatedDate = DateTime.Now;
                    messageBatch.ExpiryDate = DateTime.Now.AddDays(retainDays);
                    messageBatch.Priority = priority;
                    context.MessageBatches.Add(messageBatch);
                    context.Entry(messageBatch).State = System.Data.Entity.EntityState.Added;
                    // The id is read again after SaveChanges, and that later value is the one
                    // returned.
                    createdBatchNumber = messageBatch.MessageBatchId;

                    Stage = "Adding common attachments";
                    // Every binary content is linked to the batch as a whole, under its dictionary
                    // key as its name.
                    if (binaryContents != null)
                    {
                        foreach (var item in binaryContents)
                        {
                            MessageBatchContent messageBatchContent = new MessageBatchContent();
                            messageBatchContent.MessageBatch = messageBatch;
                            messageBatchContent.Name = item.Key;
                            messageBatchContent.Content = item.Value;
                            context.MessageBatchContents.Add(messageBatchContent);
                            context.Entry(messageBatchContent).State = System.Data.Entity.EntityState.Added;
                        }
                    }
                    Stage = "Processing ToList";
                    XmlNode nodeTo = controlDoc.TrapSelectSingleNode("/Control/ToList");
                    // Each child of ToList becomes one message item. CreateMessageItem records its
                    // own failures, so one bad recipient does not stop the others from being
                    // saved.
                    foreach (XmlNode nodTo in nodeTo.ChildNodes)
                    {
                        CreateMessageItem(creationErrors, contents, whenTime, whenOther, defaultSubject, defaultBodyType, defaultBodyTempSource,
                            defaultBodyMerge, defaultBodyText, context, messageBatch, nodTo, decryptTags);
                    }

                    Stage = "Saving data";
                    // Batch, content and item rows all go to the database in this one call, and
                    // any exception here is reported with the Saving data stage.
                    context.SaveChanges();

                    Stage = "Recalculating messageBatch counts";
                    // The recalculation runs SQL in its own context, so it must come after
                    // SaveChanges to see the new items.
                    RecalcMessageBatch(messageBatch.MessageBatchId);
                    createdBatchNumber = messageBatch.MessageBatchId;
                }
            }
            catch (Exception ex)
            {
                // Batch-level failures carry an empty reference, so their entries start with a
                // comma.
                creationErrors.Add(new CreationError(string.Empty, string.Format("{0} ({1})", ex.Message, Stage)));
            }

            String errors = string.Join("|", creationErrors);
            if (String.IsNullOrEmpty(errors))
            {
                return string.Format("{0}", createdBatchNumber);
            }
            else
            {
                return string.Format("{0}|{1}", createdBatchNumber, errors);
            }
        }

        /// <summary>
        /// Wraps SelectSingleNode so that a missing node, or an XPath that fails, raises an
        /// exception naming the XPath; CreateMessages then reports it with the current stage.
        /// </summary>
        private static XmlNode TrapSelectSingleNode(this XmlNode node, string xpath)
        {
            try
            {
                XmlNode stepNode = node.SelectSingleNode(xpath);
                if (stepNode == null)
                {
                    throw new Exception("Node does not exist.");
                }
                else
                {
                    return stepNode;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Problem while reading xml for " + xpath + ". " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The attribute must exist. A missing one throws inside the try and is rethrown with the
        /// attribute and element names.
        /// </summary>
        private static String TrapGetAttribute(this XmlNode node, String attrbuteName)
        {
            try
            {
                return node.Attributes[attrbuteName].FirstChild.InnerText;
            }
            catch (Exception ex)
            {
                throw new Exception("Problem while reading xml for " + attrbuteName + " in " + node.Name + ". " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds one MessageItem from a ToList child. Recipients, per-item overrides and Sub
        /// values are read first, merge tags are then replaced, and the item, its body and its
        /// attachments are added to the shared context. Failures are appended to creationErrors
        /// under the ref attribute, or "(no reference)", and are not thrown.
        /// </summary>
        private static void CreateMessageItem(List<CreationError> creationErrors, Dictionary<string, string> contents, DateTime whenTime, string whenOther, string defaultSubject,
            String defaultBodyType, string tempBodySource, string defaultBodyMerge, String defaultBodyText, Context context, MessageBatch messageBatch, 
            XmlNode nodTo, List<string> decryptTags)
        {
            String toAdd = string.Empty;
            String cC = string.Empty;
            String reference = null;
            Stage = "Getting reference for message";
            // ref is optional; without it Reference stays null.
            if (nodTo.Attributes.GetNamedItem("ref") != null)
            {
                reference = nodTo.Attributes.GetNamedItem("ref").InnerText;
            }

            String subject = defaultSubject;
            String bodyText = defaultBodyText;
            String bodyType = defaultBodyType;
            String bodyMerge = defaultBodyMerge;

            bool itemIsOk = true;
            var subs = new Dictionary<string, string>();

            Stage = "Reading message details";
            try
            {
                //Get the recipient detail first
                foreach (XmlNode childNode in nodTo.ChildNodes)
                {
                    // Children are applied in document order, so a later Subject or Body overrides
                    // an earlier one. Unknown element names such as Attach are skipped here and
                    // read further down.
                    switch (childNode.Name)
                    {
                        case "Add":
                            Stage = "Setting To address";
                            toAdd = childNode.InnerText;
                            break;
                        case "CC":
                            Stage = "Setting CC address";
                            cC = childNode.InnerText;
                            break;
                        case "Sub":
                            Stage = "Loading substitution values";
                            // A repeated tag makes Dictionary.Add throw, which fails the whole
                            // item.
                            subs.Add(childNode.TrapGetAttribute("tag"), childNode.InnerText);
                            break;
                        case "Subject":
                            Stage = "Setting Subject";
                            if (childNode.InnerText != string.Empty)
                            {
                                subject = childNode.InnerText;
                            }
                            break;
                        case "Body":
                            Stage = "Setting body text";
                            // Each attribute replaces the batch default only when it is non-empty,
                            // and all three must be present on an item's Body.
                            if (childNode.TrapGetAttribute("type") != string.Empty)
                            {
                                bodyType = childNode.TrapGetAttribute("type").ToLower();
                            }
                            if (childNode.TrapGetAttribute("source") != string.Empty)
                            {
                                tempBodySource = childNode.TrapGetAttribute("source");
                            }
                            if (childNode.TrapGetAttribute("merge") != string.Empty)
                            {
                                bodyMerge = childNode.TrapGetAttribute("merge");
                            }
                            if (childNode.InnerText != string.Empty)
                            {
                                bodyText = childNode.InnerText;
                            }

                            // The source checked here may still be the batch default, so a default
                            // of file:<path> is read again and replaces any item text. Only file
                            // bodies get image extraction here, because cont: values were already
                            // processed in CreateMessages.
                            if (tempBodySource.StartsWith("cont:"))
                            {
                                bodyText = contents[tempBodySource.Substring(5)];
                            }
                            else if (tempBodySource.StartsWith("file:"))
                            {
                                Stage = "Loading file for body text";
                                bodyText = File.ReadAllText(tempBodySource.Substring(5));

                                //Extract any embedded images
                                Stage = "Extracting embedded images from body text";
                                ProcessImages(null, ref bodyText);
                            }

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                creationErrors.Add(new CreationError(reference ?? "(no reference)", string.Format("{0} ({1})", ex.Message, Stage)));
                itemIsOk = false;
            }

            if (itemIsOk)
            {
                //Do substitutions for body text if needed
                if (bodyMerge == "1")
                {
                    // Merging replaces every literal occurrence of each tag. Tags listed in
                    // Decrypt have their value passed through BackgroundMessenger.DeCrypt with a
                    // fixed key first. When bodyMerge is not "1", the Sub values go unused for the
                    // body.
                    foreach (var tag in subs.Keys)
                    {
                        if (decryptTags.Contains(tag))
                        {
                            bodyText = bodyText.Replace(tag, BackgroundMessenger.DeCrypt((2.718281828459045e+10).ToString().Substring(0, 6), subs[tag]));
                        }
                        else
                        {
                            bodyText = bodyText.Replace(tag, subs[tag]);
                        }
                    }
                }

                //Some overwriting of values done
                MessageItem messageItem = new MessageItem();
                try
                {
                    // An item with no Add element fails here and is not stored.
                    if (string.IsNullOrEmpty(toAdd))
                    {
                        throw new ArgumentException("ToAdd must be specified");
                    }

                    Stage = "Updating header information for message";
                    messageItem.Reference = reference;
                    messageItem.RecipientsTo = toAdd;
                    messageItem.RecipientsCC = cC;
                    messageItem.Subject = subject;
                    messageItem.HoldUntil = whenTime;
                    messageItem.HoldOther = whenOther;
                    messageItem.MessageBatch = messageBatch;
                    messageItem.LastUpdate = DateTime.Now;
                    context.MessageItems.Add(messageItem);
                    context.Entry(messageItem).State = System.Data.Entity.EntityState.Added;


                    Stage = "Updating body information for message";
                    MessageContent bodyContent = new MessageContent();
                    //Must handle in utf-8 to avoid corruption to all except us-ascii
                    bodyContent.Content = Encoding.UTF8.GetBytes(bodyText);

                    bodyContent.CurrentFormat = bodyType;
                    bodyContent.DesiredFormat = bodyType;
                    bodyContent.Usage = "B";
                    bodyContent.Status = "P";
                    bodyContent.MessageItem = messageItem;
                    context.MessageContents.Add(bodyContent);
                    context.Entry(bodyContent).State = System.Data.Entity.EntityState.Added;

                    Stage = "Processing attachments for message";

                    // The relative XPath takes only this item's Attach children. Their type,
                    // sourcetype, source, merge and name attributes are required; saveAs and
                    // password are optional.
                    XmlNodeList nodeAttach = nodTo.SelectNodes("Attach");
                    foreach (XmlNode nodAttach in nodeAttach)
                    {
                        string attachType = nodAttach.TrapGetAttribute("type").ToLower();
                        string attachSourceType = nodAttach.TrapGetAttribute("sourcetype").ToLower();
                        string attachSource = nodAttach.TrapGetAttribute("source");
                        string attachMerge = nodAttach.TrapGetAttribute("merge");
                        string attachName = nodAttach.TrapGetAttribute("name");

                        string attachSaveAs = null;
                        if (nodAttach.Attributes.GetNamedItem("saveAs") != null)
                        {
                            attachSaveAs = nodAttach.Attributes.GetNamedItem("saveAs").InnerText;
                        }
                        string attachPassword = null;
                        if (nodAttach.Attributes.GetNamedItem("password") != null)
                        {
                            attachPassword = nodAttach.Attributes.GetNamedItem("password").InnerText;
                        }

                        String attachText = nodAttach.InnerText;
                        Byte[] attachBinary = null;

                        // The pdf and load source types must come from file:<path> and are read as
                        // bytes. Other types take text from cont:<key>, or from file:<path> (read
                        // and image-extracted, except sourcetype file, which stores the file:
                        // string itself), or else from the element text. Prefix checks ignore
                        // case, but keys and paths keep theirs.
                        if (attachSourceType == "pdf" || attachSourceType == "load")
                        {
                            //We can only get a binary item from a file
                            if (attachSource.ToLower().StartsWith("file:"))
                            {
                                Stage = "Loading file for attachment";
                                attachBinary = File.ReadAllBytes(attachSource.Substring(5));

                            }
                            else
                            {
                                throw new FormatException("Only file sources are allowed for binary attachments");
                            }
                        }
                        else if (attachSource.ToLower().StartsWith("cont:"))
                        {
                            attachText = contents[attachSource.Substring(5)];
                        }
                        else if (attachSource.ToLower().StartsWith("file:"))
                        {
                            if (attachSourceType == "file")
                            {
                                attachText = attachSource;
                            }
                            else
                            {
                                Stage = "Loading file for attachment";
                                attachText = File.ReadAllText(attachSource.Substring(5));

                                //Extract any embedded images
                                Stage = "Extracting embedded images for attachment";
                                // Mode L writes Img-<hash>.jpg files to the Images folder and
                                // points each src at that bare file name.
                                attachText = ExtractImgsFromHTML(attachText, "L", Utilities.GetWorkingPath("Images"));
                            }
                        }                            
                            
                        // Merge runs on the text even for binary sources, but the binary bytes are
                        // stored unchanged.
                        if (attachMerge == "1")
                        {
                            foreach (var tag in subs.Keys)
                            {
                                if (decryptTags.Contains(tag))
                                {
                                    attachText = attachText.Replace(tag, BackgroundMessenger.DeCrypt((2.718281828459045e+10).ToString().Substring(0, 6), subs[tag]));
                                }
                                else
                                {
                                    attachText = attachText.Replace(tag, subs[tag]);
                                }
                            }
                        }

                        Stage = "Updating attachment for message";
                        MessageContent attachmentContent = new MessageContent();

                        if (attachBinary != null)
                        {
                            attachmentContent.Content = attachBinary;
                        }
                        else
                        {
                            //Must handle in utf-8 to avoid corruption in all except us-ascii
                            attachmentContent.Content = Encoding.UTF8.GetBytes(attachText);
                        }

                        attachmentContent.CurrentFormat = attachSourceType;
                        attachmentContent.DesiredFormat = attachType;
                        attachmentContent.Name = attachName;
                        attachmentContent.SaveAs = attachSaveAs;
                        attachmentContent.Password = attachPassword;
                        attachmentContent.Usage = "A";
                        // Content whose desired format equals its source format gets status P;
                        // anything else gets T, for example type pdf with sourcetype html.
                        attachmentContent.Status = attachType == attachSourceType ? "P" : "T";
                        attachmentContent.MessageItem = messageItem;

                        Stage = "Adding attachment to context";
                        context.MessageContents.Add(attachmentContent);
                        context.Entry(attachmentContent).State = System.Data.Entity.EntityState.Added;

                    }

                    Stage = "Recalulating messageItem counts";
                    // Runs before SaveChanges, while the new item is only tracked in the context.
                    RecalcMessageItem(messageItem);
                }
                catch (Exception ex)
                {
                    creationErrors.Add(new CreationError(reference ?? "(no reference)", string.Format("{0} ({1})", ex.Message, Stage)));
                    if (context.Entry(messageItem).State != System.Data.Entity.EntityState.Detached) // not yet added when ToAdd is missing
                    {
                        context.MessageItems.Remove(messageItem);
                    }
                }
            }
        }

        /// <summary>
        /// Each entry is "batch,reference". For example, "12,INV7" sets batch 12's INV7 item to R
        /// if it is currently P; missing items and items in other statuses are skipped. A bad
        /// number or a missing comma throws out of this method. Otherwise the method returns an
        /// empty string.
        /// </summary>
        internal static string ResendMessages(List<string> batchesAndRefs)
        {
            List<int> batchNos = new List<int>();
            using (Context context = ContextWrapper.NewContext())
            {
                context.Configuration.AutoDetectChangesEnabled = false;
                foreach (string batchAndRef in batchesAndRefs)
                {
                    string[] items = batchAndRef.Split(new char[] { ',' });
                    int batchNo = int.Parse(items[0]);
                    if (! batchNos.Contains(batchNo))
                    {
                        batchNos.Add(batchNo);
                    }
                    string reference = items[1];
                    // Only the text before the second comma is used as the reference, so "12,A,B"
                    // looks up "A".
                    MessageItem messageItem = context.MessageItems.Include("MessageBatch").FirstOrDefault(x => x.MessageBatch.MessageBatchId == batchNo && x.Reference == reference);
                    if (messageItem != null && messageItem.Status == "P")
                    {
                        messageItem.LastUpdate = DateTime.Now;
                        messageItem.Status = "R";
                        context.Entry(messageItem).State = System.Data.Entity.EntityState.Modified;
                    }
                }
                context.SaveChanges();
            }
            // Each distinct batch is recalculated once, after the status changes have been saved.
            foreach (int batchNo in batchNos)
            {
                RecalcMessageBatch(batchNo);
            }

            return String.Empty;
        }

        /// <summary>
        /// Items in P or X are left untouched. Otherwise any content with status F makes the item F
        /// with a fixed message; failing that, any content still in T makes it T; otherwise it
        /// becomes R, so F outranks T.
        /// </summary>
        private static void RecalcMessageItem(MessageItem messageItem)
        {
            //Recalculate message status from contents
            string status = "R";
            string statusText = string.Empty;
            
            if (messageItem.Status != "P" && messageItem.Status != "X")
            {
                if (messageItem.MessageContents.Any(x => x.Status == "F"))
                {
                    status = "F";
                    statusText = "Failure to convert one or more items of content for the message";
                }
                else if (messageItem.MessageContents.Any(x => x.Status == "T"))
                {
                    status = "T";
                }

                messageItem.LastUpdate = DateTime.Now;
                messageItem.Status = status;
                messageItem.StatusText = statusText;
            }
        }

        /// <summary>
        /// The stored SQL text uses @@@ as the placeholder for the batch id, which is filled with
        /// the integer id, and it runs in a fresh context.
        /// </summary>
        internal static void RecalcMessageBatch(int messageBatchId)
        {
            //Recalculate batch status from items
            string sql = Utilities.GetSQLResource("RecalcMessageBatch").Replace("@@@", messageBatchId.ToString());
   
            using (Context context = ContextWrapper.NewContext())
            {
                context.Database.ExecuteSqlCommand(sql);
            }
        }

        /// <summary>
        /// fileNameIn is either a path or raw HTML starting with '&lt;'. The output format is the
        /// output file's extension without its dot; for example, out.pdf gives pdf. Returns "True"
        /// on success, or the transformer's error text.
        /// </summary>
        internal static string ConvertFile(string fileNameIn, string fileNameOut)
        {
            string type = "html";
            string attachType = Path.GetExtension(fileNameOut).Replace(".", string.Empty);
            string content = fileNameIn.StartsWith("<") ? fileNameIn : File.ReadAllText(fileNameIn);
            // Only JPEG data URIs cause the file to be copied to a temporary folder.
            Boolean containsImages = content.Contains("data:image/jpeg;base64,");

            //Generate temp directory
            string rootPath = Path.GetTempPath();
            string folder = "PegScheduler";
            string format = "{0:00000000}";
            // Each call gets a numbered folder under the temp path, for example
            // PegScheduler\00000007.
            string path = Path.Combine(rootPath, folder, string.Format(format, uniqueId++));
            if (uniqueId > 99999999) uniqueId = 0;

            //Create temp html file
            string tempIn = (fileNameIn.StartsWith("<") | containsImages) ? Path.Combine(path, "HTMLToConvert.htm") : fileNameIn;

            // Raw HTML, or a file with embedded JPEGs, is written to HTMLToConvert.htm in that
            // folder. In L mode its images become Img- files in the same folder, beside that HTML.
            // A plain file is transformed from where it is.
            if (containsImages | fileNameIn.StartsWith("<")) { Directory.CreateDirectory(path); }
            if (containsImages)
            {
                //Extract inline images and save
                string newHtml = ExtractImgsFromHTML(content, "L", path);
                File.WriteAllText(tempIn, newHtml, Encoding.UTF8);
            }
            else if (fileNameIn.StartsWith("<"))
            {
                //Create the temporary input file
                File.WriteAllText(tempIn, fileNameIn, Encoding.UTF8);
            }

            string description;
            string error;
            var transformer = new Transformer();
            // The folder and everything in it are deleted before the result is checked.
            bool result = transformer.Transform(type, attachType, tempIn, fileNameOut, out description, out error);

            //Delete temp dir
            if (containsImages | fileNameIn.StartsWith("<")) { Directory.Delete(path, true); } 

            if (!result)
            {
                return error;
            }
            else
            {
                return result.ToString();
            }
        }

        /// <summary>
        /// Updates bodyText through ref and, when contents is given, its values in place; the
        /// return value is that same body. Keys are copied with ToList because values are replaced
        /// during the loop. The body gets cid links (mode C), while the contents get Img- file
        /// names (mode L).
        /// </summary>
        private static string ProcessImages(Dictionary<string, string> contents, ref string bodyText)
        {
            string tempPath = Utilities.GetWorkingPath("Images");

            //Extract inline images and save
            if (bodyText.Contains("data:image/jpeg;base64,"))
            {
                //Extract for body
                bodyText = ExtractImgsFromHTML(bodyText, "C", tempPath);
            }

            if (contents != null)
            {
                //Extract for all body items
                foreach (var key in contents.Keys.ToList())
                {
                    var item = contents[key];
                    if (item.Contains("data:image/jpeg;base64,"))
                    {
                        item = ExtractImgsFromHTML(item, "L", tempPath);
                        contents[key] = item;
                    }
                }
            }

            return bodyText;
        }

        /// <summary>
        /// Parses the HTML with mshtml and writes each data:image/jpeg;base64 image to tempPath.
        /// The file name is Cid- or Img-, then the uppercase SHA-1 hex of the bytes, then .jpg, so
        /// identical images share one file. Each src becomes cid:&lt;hash&gt; in mode C, or that
        /// file name in any other mode. Returns the outerHTML of the last HTML element, or an empty
        /// string if there is none.
        /// </summary>
        private static string ExtractImgsFromHTML(string html, string replaceMode, string tempPath)
        {
            Directory.CreateDirectory(tempPath);
            string cidPattern = replaceMode == "C" ? "cid:{1}" : "{0}{1}{2}";
    
            //Load into html document
            var doc = new mshtml.HTMLDocument() as mshtml.IHTMLDocument2;
            doc.write(html);

            foreach (mshtml.IHTMLElement element in doc.images)
            {
                string src = (string)element.getAttribute("src");
     
                string pre = "data:image/jpeg;base64,";
                if (src.StartsWith(pre))
                {
                    //Convert Base64 encoded bytes to Bytes
                    byte[] bytesData = Convert.FromBase64String(src.Substring(pre.Length));

                    //Work out file name
                    string file = replaceMode == "C" ? "Cid-" : "Img-";
                    string hash = HexStringFromBytes(SHA1.Create().ComputeHash(bytesData));
                    string ext = ".jpg";
                    File.WriteAllBytes(Path.Combine(tempPath, file + hash + ext), bytesData);

                    //Replace image with link
                    element.setAttribute("src", string.Format(cidPattern, file, hash, ext), 1);

                }
            }

            mshtml.IHTMLElementCollection coll = ((mshtml.HTMLDocument)doc).getElementsByTagName("HTML");
            string ret = string.Empty;
            foreach (var item in coll)
            {
                ret = ((mshtml.IHTMLElement)item).outerHTML;
            }

            return ret;

        }

        /// <summary>
        /// Writes two uppercase hex digits per byte; for example, bytes 0x0A and 0xFF give "0AFF",
        /// and a 20-byte SHA-1 hash gives 40 characters.
        /// </summary>
        private static string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                var hex = b.ToString("X2");
                sb.Append(hex);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns five counts in the order transform, ready, passed, failed, cancelled, for
        /// example "0,3,10,1,0", or "*Unknown batch".
        /// </summary>
        internal static string GetBatchStatusCounts(Int32 batchId)
        {
            string ret = "*Unknown batch";
            using (Context context = ContextWrapper.NewContext())
            {
                MessageBatch messageBatch = context.MessageBatches.FirstOrDefault(x => x.MessageBatchId == batchId);
                if (messageBatch != null)
                {
                    ret = string.Format("{0},{1},{2},{3},{4}", messageBatch.TransformCount, messageBatch.ReadyCount, messageBatch.PassedCount, messageBatch.FailedCount, messageBatch.CancelledCount);
                }
            }
            return ret;
        }

        /// <summary>
        /// Lists the references of the batch's items in the given status, comma-joined, with null
        /// references as empty entries, for example "A,,C". Replies starting with '*' mean an
        /// unknown batch or no matching items.
        /// </summary>
        internal static string GetBatchItems(Int32 batchId, string statusCode)
        {
            string ret = "*Unknown batch";
            using (Context context = ContextWrapper.NewContext())
            {
                MessageBatch messageBatch = context.MessageBatches.FirstOrDefault(x => x.MessageBatchId == batchId);
                if (messageBatch != null)
                {
                    List<string> references = context.MessageItems.Include("MessageBatch").Where(x => x.MessageBatch.MessageBatchId == batchId && x.Status == statusCode).Select(x => x.Reference ?? string.Empty).ToList();
                    if (references.Count > 0)
                    {
                        ret = string.Join(",", references);
                    }
                    else
                    {
                        ret = "*No items of that status in that batch";
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The reply is LastUpdate as dd/MM/yyyy HH:mm:ss (or *NoDate), then the status code and
        /// status text with no separator. If any content has status text, ':' and those texts
        /// comma-joined follow, for example "*NoDateR:e1,e2".
        /// </summary>
        internal static string GetItemDetails(Int32 batchId, string referenceCode)
        {
            string ret = "*Unknown batch";
            using (Context context = ContextWrapper.NewContext())
            {
                MessageBatch messageBatch = context.MessageBatches.FirstOrDefault(x => x.MessageBatchId == batchId);
                if (messageBatch != null)
                {
                    var messageItem = context.MessageItems.Include("MessageBatch").Include("MessageContents").FirstOrDefault(x => x.MessageBatch.MessageBatchId == batchId && x.Reference == referenceCode);
                    if (messageItem != null)
                    {
                        ret = messageItem.LastUpdate == null ? "*NoDate" : string.Format("{0:dd/MM/yyyy HH:mm:ss}", messageItem.LastUpdate);
                        ret = ret + messageItem.Status + (messageItem.StatusText ?? string.Empty);

                        var messageContents = messageItem.MessageContents.Where(x => x.StatusText != null).Select(x => x.StatusText).ToList();
                        if (messageContents.Count > 0)
                        {
                            ret = ret + ":" + string.Join(",", messageContents);
                        }
                    }
                    else
                    {
                        ret = "*Unknown reference in that batch";
                    }
                }
            }
            return ret;
        }
        #endregion

        #region Private methods
        #endregion
    }
}

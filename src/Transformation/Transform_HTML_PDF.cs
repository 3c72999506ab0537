/*
 * Converts HTML to PDF with the GemBox.Document library, either between byte arrays or between
 * files. Each overload licenses the library with a decrypted key and loads the HTML. It then lets
 * FixFormatting apply page and text settings read from a leading HTML comment, stamps a fixed
 * author property and saves the PDF. FixFormatting finds that comment through ExtractHeader, which
 * parses the raw HTML with MSHTML, and may call FixTabs to turn a token into real tabs. Success
 * reports P and true; failure reports F, false and the exception message.
 */
using System.IO;
using GemBox.Document;
using mshtml;
using System.Linq;
using System;

using Pegasus.Scheduler.Security;

namespace Pegasus.Scheduler.Transformation
{
    public class Transform_HTML_PDF : ITransform
    {
        public bool Transform(byte[] source, out byte[] target, out string status, out string statusText)
        {
            bool rc = false;
            target = null;
            statusText = null;

            try
            {
                ComponentInfo.SetLicense(Cryptography.Decrypt("#ENCRYPTED-LICENSE-PLACEHOLDER", "LICENSE-PASSWORD-PLACEHOLDER"));

                // The raw text is decoded separately because ExtractHeader needs the HTML source,
                // not the loaded document model.
                string html = System.Text.Encoding.UTF8.GetString(source);

                DocumentModel gemDoc = DocumentModel.Load(new MemoryStream(source), LoadOptions.HtmlDefault);

                FixFormatting(gemDoc, html);

                gemDoc.DocumentProperties.BuiltIn.Add(BuiltInDocumentProperty.Author, "Pegasus Opera 3");

                PdfSaveOptions pdfSaveOptions = SaveOptions.PdfDefault;

                using (var stream = new MemoryStream())
                {
                    gemDoc.Save(stream, pdfSaveOptions);
                    target = new byte[stream.Length];
                    stream.Position = 0;
                    // The stream is rewound, then the PDF is copied into an array of exactly its
                    // length; on failure target stays null.
                    stream.Read(target, 0, (int)stream.Length);
                }
                status = "P";
                rc = true;
            }
            catch (Exception e)
            {
                status = "F";
                statusText = e.Message;
            }

            return rc;
        }

        public bool Transform(string sourceFile, string targetFile, out string status, out string statusText)
        {
            bool rc = false;
            statusText = null;

            try
            {
                ComponentInfo.SetLicense(Cryptography.Decrypt("#ENCRYPTED-LICENSE-PLACEHOLDER", "LICENSE-PASSWORD-PLACEHOLDER"));

                string html = File.ReadAllText(sourceFile);

                DocumentModel gemDoc = DocumentModel.Load(@sourceFile, LoadOptions.HtmlDefault);

                FixFormatting(gemDoc, html);

                gemDoc.DocumentProperties.BuiltIn.Add(BuiltInDocumentProperty.Author, "Pegasus Opera 3");

                PdfSaveOptions pdfSaveOptions = SaveOptions.PdfDefault;
                gemDoc.Save(@targetFile, pdfSaveOptions);

                status = "P";
                rc = true;
            }
            catch (Exception e)
            {
                status = "F";
                statusText = e.Message;
            }

            return rc;
        }

        private void FixFormatting(DocumentModel gemDoc, string html)
        {
            string header = ExtractHeader(html);

            if (header != string.Empty)
            {
                double tabSize = 0.0;
                // If the header mentions TabChar, the token starts empty until that setting is
                // read; otherwise [TAB] is the default token.
                string tabChar = header.Contains("TabChar") ? string.Empty : "[TAB]";

                header = header.Replace("<!--", string.Empty).Replace("-->", string.Empty).Trim();

                // Entries are not trimmed, so a space after a comma prevents a match such as
                // orientation=landscape.
                string[] settings = header.Split(',');
                foreach (string setting in settings)
                {

                    if (setting == "papersize=A4")
                        gemDoc.Sections[0].PageSetup.PaperType = PaperType.A4;

                    if (setting == "papersize=A3")
                        gemDoc.Sections[0].PageSetup.PaperType = PaperType.A3;

                    if (setting == "orientation=landscape")
                        gemDoc.Sections[0].PageSetup.Orientation = Orientation.Landscape;

                    if (setting == "orientation=portrait")
                        gemDoc.Sections[0].PageSetup.Orientation = Orientation.Portrait;

                    if (setting.StartsWith("LMargin="))
                        gemDoc.Sections[0].PageSetup.PageMargins.Left = double.Parse(setting.Split('=')[1]) / 20;

                    if (setting.StartsWith("RMargin="))
                        gemDoc.Sections[0].PageSetup.PageMargins.Right = double.Parse(setting.Split('=')[1]) / 20;

                    if (setting.StartsWith("TMargin="))
                        gemDoc.Sections[0].PageSetup.PageMargins.Top = double.Parse(setting.Split('=')[1]) / 20;

                    if (setting.StartsWith("BMargin="))
                        gemDoc.Sections[0].PageSetup.PageMargins.Bottom = double.Parse(setting.Split('=')[1]) / 20;

                    if (setting.StartsWith("Tab"))
                    {
                        if (setting.StartsWith("TabSize=")) tabSize = double.Parse(setting.Split('=')[1]);
                        if (setting.StartsWith("TabChar=")) tabChar = setting.Split('=')[1];

                        // This check runs after each Tab entry. FixTabs therefore runs once, when
                        // the later of TabSize and TabChar is read, or on TabSize alone when the
                        // default token applies.
                        if (tabSize > 0 && tabChar != string.Empty)
                            FixTabs(gemDoc, tabSize, tabChar);
                    }

                    if (setting.StartsWith("font-size="))
                        gemDoc.DefaultCharacterFormat.Size = double.Parse(setting.Split('=')[1]);

                    if (setting.StartsWith("font-family="))
                        gemDoc.DefaultCharacterFormat.FontName = setting.Split('=')[1];
                }
            }

            // This applies even when no header was found.
            gemDoc.DefaultParagraphFormat.NoSpaceBetweenParagraphsOfSameStyle = true;
        }

        private void FixTabs(DocumentModel gemDoc, double tabSpacing, string tabToken)
        {
            gemDoc.DefaultParagraphFormat.Tabs.Clear();

            // Stops go at every multiple of the spacing below the page width; spacing 36 on a
            // 595-wide page gives 16 stops, from 36 to 576.
            for (double x = tabSpacing; x < gemDoc.Sections[0].PageSetup.PageWidth; x += tabSpacing)
            {
                gemDoc.DefaultParagraphFormat.Tabs.Add(new TabStop(x, TabStopAlignment.Left));
            }

            bool found = true;

            // Each pass searches from the start again and replaces one occurrence with a tab,
            // ending once none remains.
            while (found)
            {
                found = false;
                ContentRange range = gemDoc.Content.Find(tabToken).FirstOrDefault();

                if (range != null)
                {
                    range.LoadText("\t");
                    found = true;
                }
            }
        }

        private string ExtractHeader(string html)
        {
            IHTMLDocument2 xdoc2 = (IHTMLDocument2)new HTMLDocument();
            xdoc2.write(html);

            foreach (IHTMLElement element in xdoc2.all)
            {
                // An empty element such as br or meta has no inner HTML.
                if (element.innerHTML != null && element.innerHTML.StartsWith("<!-- papersize"))
                {
                    // Keeps the text up to and including the first -->, so "<!--
                    // papersize=A4,orientation=landscape -->rest" yields only the comment.
                    return element.innerHTML.Substring(0, element.innerHTML.IndexOf("-->") + 3);
                }
            }

            // An empty result makes FixFormatting skip every header setting.
            return string.Empty;
        }
    }
}

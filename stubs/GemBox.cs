// Stand-in for GemBox.Document, which is not available here. Only the members the HTML to PDF
// transform calls are declared. The licence check stays in force: SetLicense refuses every key,
// so a conversion always stops there; nothing after it is implemented.
using System;
using System.Collections.Generic;
using System.IO;

namespace GemBox.Document
{
    public static class ComponentInfo
    {
        /// <summary>
        /// GemBox.Document's own SetLicense returns normally for a valid key, so code there goes on
        /// to load and save.
        /// </summary>
        public static void SetLicense(string serialKey)
        {
            throw new InvalidOperationException("GemBox.Document licence refused: no licence key is accepted on this installation.");
        }
    }

    public enum BuiltInDocumentProperty { Author }

    public enum PaperType { A4, A3 }

    public enum Orientation { Portrait, Landscape }

    public enum TabStopAlignment { Left }

    public class LoadOptions
    {
        public static LoadOptions HtmlDefault => throw new NotSupportedException();
    }

    public class SaveOptions
    {
        public static PdfSaveOptions PdfDefault => throw new NotSupportedException();
    }

    public class PdfSaveOptions : SaveOptions
    {
    }

    public class DocumentModel
    {
        public static DocumentModel Load(Stream stream, LoadOptions options) => throw new NotSupportedException();
        public static DocumentModel Load(string path, LoadOptions options) => throw new NotSupportedException();
        public void Save(Stream stream, SaveOptions options) => throw new NotSupportedException();
        public void Save(string path, SaveOptions options) => throw new NotSupportedException();
        /// <summary>
        /// These getters have no setter or initializer, so each stays null, whereas GemBox.Document
        /// hands back live objects such as the Sections list.
        /// </summary>
        public DocumentProperties DocumentProperties { get; }
        public IList<Section> Sections { get; }
        public CharacterFormat DefaultCharacterFormat { get; }
        public ParagraphFormat DefaultParagraphFormat { get; }
        public ContentRange Content { get; }
    }

    public class DocumentProperties
    {
        public IDictionary<BuiltInDocumentProperty, string> BuiltIn { get; }
    }

    public class Section
    {
        public PageSetup PageSetup { get; }
    }

    public class PageSetup
    {
        public PaperType PaperType { get; set; }
        public Orientation Orientation { get; set; }
        public PageMargins PageMargins { get; }
        public double PageWidth { get; }
    }

    public class PageMargins
    {
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    public class CharacterFormat
    {
        public double Size { get; set; }
        public string FontName { get; set; }
    }

    public class ParagraphFormat
    {
        public bool NoSpaceBetweenParagraphsOfSameStyle { get; set; }
        public IList<TabStop> Tabs { get; }
    }

    public class TabStop
    {
        public TabStop(double position, TabStopAlignment alignment) => throw new NotSupportedException();
    }

    public class ContentRange
    {
        public IEnumerable<ContentRange> Find(string text) => throw new NotSupportedException();
        public void LoadText(string text) => throw new NotSupportedException();
    }
}

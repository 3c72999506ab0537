// Stand-in for the Windows HTML document COM class (mshtml.HTMLDocument), which does not exist
// off Windows. Only the members the service calls are here; parsing and serialising are handed
// to HtmlAgilityPack. The interfaces it implements are declared in src/mshtml/mshtml.cs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace mshtml
{
    /// <summary>
    /// The base document interface; the service calls nothing on it directly.
    /// </summary>
    public interface IHTMLDocument
    {
    }

    public class HTMLDocument : IHTMLDocument2
    {
        private readonly HtmlDocument document = new HtmlDocument();
        private string written = string.Empty;

        public IHTMLElementCollection all => Collect(document.DocumentNode.Descendants());

        public IHTMLElementCollection images => Collect(document.DocumentNode.Descendants("img"));

        /// <summary>
        /// Appends the text to what was written before and parses the whole; like the browser,
        /// a fragment gets an html/head/body frame.
        /// </summary>
        public void write(params object[] psarray)
        {
            written += string.Concat(psarray ?? new object[0]);
            document.LoadHtml(written);
            if (document.DocumentNode.Element("html") == null)
                document.LoadHtml("<html><head></head><body>" + written + "</body></html>");
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            return Collect(document.DocumentNode.Descendants(v.ToLowerInvariant()));
        }

        private static IHTMLElementCollection Collect(IEnumerable<HtmlNode> nodes)
        {
            return new HTMLElementCollection(nodes.Where(n => n.NodeType == HtmlNodeType.Element).Select(n => new HTMLElement(n)).ToList());
        }
    }

    internal class HTMLElement : IHTMLElement
    {
        private readonly HtmlNode node;

        public HTMLElement(HtmlNode node)
        {
            this.node = node;
        }

        public void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1)
        {
            node.SetAttributeValue(strAttributeName, AttributeValue?.ToString());
        }

        public object getAttribute(string strAttributeName, int lFlags = 0)
        {
            return node.Attributes[strAttributeName]?.Value;
        }

        public string innerHTML
        {
            get { return node.InnerHtml ?? string.Empty; }
            set { node.InnerHtml = value; }
        }

        public string outerHTML
        {
            get { return node.OuterHtml; }
            set { node.ParentNode.ReplaceChild(HtmlNode.CreateNode(value), node); }
        }
    }

    internal class HTMLElementCollection : IHTMLElementCollection
    {
        private readonly List<HTMLElement> elements;

        public HTMLElementCollection(List<HTMLElement> elements)
        {
            this.elements = elements;
        }

        public IEnumerator GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        public object item(object name, object index)
        {
            return name is int i ? elements[i] : null;
        }
    }
}

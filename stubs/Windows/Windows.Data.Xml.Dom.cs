// Stand-in for Windows.Data.Xml.Dom of the Windows Runtime, handing the work on to System.Xml.
using System.Collections;
using System.Collections.Generic;
using Sx = System.Xml;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNodeSerializer
    {
        string InnerText { get; set; }
        string GetXml();
    }

    /// <summary>
    /// Beyond the serializer members this interface has only AppendChild, unlike the Windows
    /// Runtime IXmlNode, which also has NodeName, ChildNodes, Attributes, ParentNode and other node
    /// members.
    /// </summary>
    public interface IXmlNode : IXmlNodeSerializer
    {
        IXmlNode AppendChild(IXmlNode newChild);
    }

    /// <summary>A node of a document, wrapping its System.Xml node.</summary>
    public abstract partial class XmlNodeBase : IXmlNode
    {
        internal readonly Sx.XmlNode Node;

        internal XmlNodeBase(Sx.XmlNode node) { Node = node; }

        public string InnerText { get => Node.InnerText; set => Node.InnerText = value; }

        public string GetXml() => Node.OuterXml;

        public IXmlNode AppendChild(IXmlNode newChild) => Wrap(Node.AppendChild(((XmlNodeBase)newChild).Node));

        internal static IXmlNode Wrap(Sx.XmlNode node) => node switch
        {
            null => null,
            Sx.XmlElement element => new XmlElement(element),
            Sx.XmlDocument document => new XmlDocument(document),
            _ => new XmlOtherNode(node),
        };
    }

    internal sealed class XmlOtherNode : XmlNodeBase
    {
        internal XmlOtherNode(Sx.XmlNode node) : base(node) { }
    }

    public sealed partial class XmlElement : XmlNodeBase
    {
        internal XmlElement(Sx.XmlElement element) : base(element) { }

        public void SetAttribute(string attributeName, string attributeValue) => ((Sx.XmlElement)Node).SetAttribute(attributeName, attributeValue);

        public string GetAttribute(string attributeName) => ((Sx.XmlElement)Node).GetAttribute(attributeName);
    }

    public sealed partial class XmlDocument : XmlNodeBase
    {
        public XmlDocument() : base(new Sx.XmlDocument()) { }

        internal XmlDocument(Sx.XmlDocument document) : base(document) { }

        private Sx.XmlDocument Document => (Sx.XmlDocument)Node;

        public void LoadXml(string xml) => Document.LoadXml(xml);

        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(Document.GetElementsByTagName(tagName));

        public IXmlNode ImportNode(IXmlNode node, bool deep) => Wrap(Document.ImportNode(((XmlNodeBase)node).Node, deep));
    }

    public sealed partial class XmlNodeList : IReadOnlyList<IXmlNode>
    {
        private readonly Sx.XmlNodeList nodes;

        internal XmlNodeList(Sx.XmlNodeList nodes) { this.nodes = nodes; }

        public int Count => nodes.Count;

        [global::System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public IXmlNode this[int index] => XmlNodeBase.Wrap(nodes[index]);

        public IXmlNode Item(uint index) => XmlNodeBase.Wrap(nodes[(int)index]);

        public IEnumerator<IXmlNode> GetEnumerator()
        {
            foreach (Sx.XmlNode node in nodes) yield return XmlNodeBase.Wrap(node);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

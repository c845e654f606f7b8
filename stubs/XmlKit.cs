// Stand-in for the maker's B3.XmlKit, which can't be had: the XML build log and node helpers.
using System;
using System.Globalization;
using System.IO;
using System.Xml;

using B3.CoreKit;

namespace B3.XmlKit
{
  /// <summary>A log document: &lt;CatapultLog&gt; holding Messages, Warnings and Errors.</summary>
  public class LogFile
  {
    public const string Extension = "mclog";

    private readonly XmlDocument mDocument = new XmlDocument();

    public LogFile()
    {
      mDocument.AppendChild(mDocument.CreateElement("CatapultLog"));
    }

    public XmlDocument Document { get { return mDocument; } }
    public string MessageNodeName { get { return "Messages"; } }
    public string WarningsNodeName { get { return "Warnings"; } }
    public string ErrorsNodeName { get { return "Errors"; } }
  }

  public static class XmlNodeWrapper
  {
    /// <summary>A null value sets no attribute.</summary>
    public static void SetAttribute(XmlNode node, string name, string value)
    {
      if (value != null)
      {
        ((XmlElement)node).SetAttribute(name, value);
      }
    }

    public static void SetAttribute(XmlNode node, string name, int value)
    {
      SetAttribute(node, name, value.ToString(CultureInfo.InvariantCulture));
    }

    public static void SetAttribute(XmlNode node, string name, DateTime value)
    {
      SetAttribute(node, name, XmlConvert.ToString(value, XmlDateTimeSerializationMode.Local));
    }

    /// <summary>The first child element of that name, made when there is none.</summary>
    public static XmlNode AcquireChild(XmlNode parent, string name)
    {
      return parent[name] ?? parent.AppendChild(parent.OwnerDocument.CreateElement(name));
    }
  }

  public class XmlNodeCreator
  {
    public XmlNodeCreator(string name)
    {
      XmlDocument document = new XmlDocument();
      Node = document.AppendChild(document.CreateElement(name));
    }

    public XmlNode Node { get; private set; }
  }

  public static class XmlDocumentWrapper
  {
    public static void Save(XmlDocument document, IUrl file)
    {
      string path = file.ToFileSystemPath();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      document.Save(path);
    }
  }
}

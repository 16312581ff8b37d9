using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace ConfigManager.XmlWrapper
{
    /// <summary>
    /// An XML settings file held in memory: Settings is the root element, each setting one element
    /// whose value sits in its "value" attribute (e.g. &lt;LogLevel value="2" /&gt;), with nested
    /// settings as child elements. Dispose writes the file back when something changed.
    /// </summary>
    public class Xmlconfig : IDisposable
    {
        private readonly string FileName;
        private readonly XmlDocument Doc = new XmlDocument();
        private bool Changed = false;

        /// <summary>
        /// When false, Dispose drops the changes (used before the file is wiped).
        /// </summary>
        public bool CommitOnUnload { get; set; } = true;

        public ConfigSetting Settings { get; }

        /// <summary>
        /// A missing file (with create) or an empty one, as DeleteAll leaves it, starts an empty root.
        /// </summary>
        public Xmlconfig(string fileName, bool create)
        {
            FileName = fileName;
            if (!create && !File.Exists(fileName))
            {
                throw new FileNotFoundException("Config file not found", fileName);
            }

            string txt = File.Exists(fileName) ? File.ReadAllText(fileName) : null;
            if (!string.IsNullOrWhiteSpace(txt))
            {
                Doc.LoadXml(txt);
            }
            if (Doc.DocumentElement == null)
            {
                Doc.AppendChild(Doc.CreateElement("configuration"));
            }

            Doc.NodeInserted += (s, e) => Changed = true;
            Doc.NodeRemoved += (s, e) => Changed = true;
            Doc.NodeChanged += (s, e) => Changed = true;
            Settings = new ConfigSetting(Doc.DocumentElement);
        }

        public void Dispose()
        {
            if (CommitOnUnload && Changed)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                Doc.Save(FileName);
                Changed = false;
            }
        }
    }

    /// <summary>
    /// One element of an Xmlconfig. Element names are XML-encoded, so any text (a file fingerprint,
    /// a key) can be a setting name.
    /// </summary>
    public class ConfigSetting
    {
        public XmlNode node;

        public ConfigSetting(XmlNode node)
        {
            this.node = node;
        }

        public string Name
        {
            get { return XmlConvert.DecodeName(node.Name); }
        }

        /// <summary>
        /// The "value" attribute; "" while it is not set.
        /// </summary>
        public string Value
        {
            get { return node.Attributes?["value"]?.Value ?? string.Empty; }
            set { ((XmlElement)node).SetAttribute("value", value ?? string.Empty); }
        }

        /// <summary>
        /// The child setting of that name; a missing one is created, so it can be written at once.
        /// </summary>
        public ConfigSetting this[string name]
        {
            get
            {
                string xmlName = XmlConvert.EncodeLocalName(name);
                XmlNode child = node[xmlName] ?? node.AppendChild(node.OwnerDocument.CreateElement(xmlName));
                return new ConfigSetting(child);
            }
        }

        public IList<ConfigSetting> Children()
        {
            return node.ChildNodes.OfType<XmlElement>().Select(x => new ConfigSetting(x)).ToList();
        }

        public void Remove()
        {
            node.ParentNode?.RemoveChild(node);
        }

        public override string ToString()
        {
            return Value;
        }
    }
}

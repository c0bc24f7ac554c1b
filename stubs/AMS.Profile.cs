// Replaces the AMS.Profile library (Profile, Xml), which NuGet does not serve here.
// A small stand-in written from this program's callers: settings kept in a plain XML file
// of <section name=".."><entry name="..">value</entry></section> elements.
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace AMS.Profile
{
    public abstract class Profile
    {
        protected Profile(string name)
        {
            Name = name;
        }

        // The file (or other store) the settings live in.
        public string Name { get; }

        public abstract void SetValue(string section, string entry, object value);

        public abstract object GetValue(string section, string entry, object defaultValue);
    }

    public class Xml : Profile
    {
        private const string RootName = "profile";
        private readonly object fileLock = new object();

        public Xml(string fileName) : base(fileName)
        {
        }

        /// <summary>
        /// Unlike the AMS.Profile library's profiles, this stub raises no Changing or Changed
        /// events and has no read-only check before it writes.
        /// </summary>
        public override void SetValue(string section, string entry, object value)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            lock (fileLock)
            {
                var doc = Load() ?? NewDocument();
                var sectionNode = FindSection(doc, section);
                if (sectionNode == null)
                {
                    sectionNode = doc.CreateElement("section");
                    sectionNode.SetAttribute("name", section);
                    doc.DocumentElement.AppendChild(sectionNode);
                }

                var entryNode = FindEntry(sectionNode, entry);
                if (value == null)
                {
                    // No value means no entry.
                    if (entryNode != null) sectionNode.RemoveChild(entryNode);
                }
                else
                {
                    if (entryNode == null)
                    {
                        entryNode = doc.CreateElement("entry");
                        entryNode.SetAttribute("name", entry);
                        sectionNode.AppendChild(entryNode);
                    }
                    entryNode.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
                }

                var folder = Path.GetDirectoryName(Path.GetFullPath(Name));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                doc.Save(Name);
            }
        }

        public override object GetValue(string section, string entry, object defaultValue)
        {
            lock (fileLock)
            {
                var doc = Load();
                if (doc == null) return defaultValue;
                var sectionNode = FindSection(doc, section);
                if (sectionNode == null) return defaultValue;
                var entryNode = FindEntry(sectionNode, entry);
                if (entryNode == null) return defaultValue;
                return entryNode.InnerText;
            }
        }

        private XmlDocument Load()
        {
            if (!File.Exists(Name)) return null;
            var doc = new XmlDocument();
            doc.Load(Name);
            if (doc.DocumentElement == null) return null;
            return doc;
        }

        private static XmlDocument NewDocument()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            doc.AppendChild(doc.CreateElement(RootName));
            return doc;
        }

        private static XmlElement FindSection(XmlDocument doc, string section)
        {
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node is XmlElement el && el.Name == "section" && el.GetAttribute("name") == section)
                    return el;
            }
            return null;
        }

        private static XmlElement FindEntry(XmlElement sectionNode, string entry)
        {
            foreach (XmlNode node in sectionNode.ChildNodes)
            {
                if (node is XmlElement el && el.Name == "entry" && el.GetAttribute("name") == entry)
                    return el;
            }
            return null;
        }
    }
}

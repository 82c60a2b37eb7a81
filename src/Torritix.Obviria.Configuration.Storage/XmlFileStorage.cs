/*
 * Stores configuration in one XML file, reloaded at every call and saved after every change.
 * Section and key together form a path of nested elements below the root. One lock per instance
 * serialises the load, change and save of each call.
 */
namespace Torritix.Obviria.Configuration.Storage
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Keeps values in a plain XML file: one root element, an element per section and an element
    /// per key. A list keeps each item in a Value element. A missing file holds no values.
    /// </summary>
    public class XmlFileStorage : IConfigStorage
    {
        /// <summary>
        /// Element name that wraps each item of a string[] value.
        /// </summary>
        private const string ItemElement = "Value";
        private readonly string _path;
        /// <summary>
        /// Guards each load-change-save sequence within this instance only.
        /// </summary>
        private readonly object _sync = new object();

        /// <param name="path">The file; a relative path is taken from the program's base directory.</param>
        public XmlFileStorage(string path)
        {
            // Path.Combine returns a rooted path unchanged, so absolute paths are used as given.
            _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        public bool TryRead(string section, string key, Type type, out object value)
        {
            XElement element;
            lock (_sync)
            {
                // The file is re-read on every call, so changes made outside the program are seen
                // without a restart.
                element = Find(Load(), section, key, false);
            }

            // Lists are rebuilt from the Value child elements; other types are parsed from the
            // element's text.
            value = element == null ? null
                  : type == typeof(string[]) ? element.Elements(ItemElement).Select(item => item.Value).ToArray()
                  : ValueText.FromText(element.Value, type);
            return element != null;
        }

        public void Write(string section, string key, object value)
        {
            lock (_sync)
            {
                XDocument document = Load();
                // With create true, Find adds any missing elements on the path.
                XElement element = Find(document, section, key, true);
                var items = value as string[];
                if (items != null)
                {
                    // ReplaceNodes drops the old text and items before adding the new items.
                    element.ReplaceNodes(items.Select(item => new XElement(ItemElement, item)));
                }
                else
                {
                    // Setting Value replaces any child elements, including items left from an
                    // earlier list value.
                    element.Value = ValueText.ToText(value);
                }
                // The whole document is saved, which creates the file on the first write.
                document.Save(_path);
            }
        }

        public void Remove(string section, string key)
        {
            lock (_sync)
            {
                XDocument document = Load();
                XElement element = Find(document, section, key, false);
                if (element != null)
                {
                    element.Remove();
                    // Saving only after a removal leaves a missing file missing.
                    document.Save(_path);
                }
            }
        }

        private XDocument Load()
        {
            // A missing file reads as an empty document with a Configuration root that is not
            // saved.
            return File.Exists(_path) ? XDocument.Load(_path) : new XDocument(new XElement("Configuration"));
        }

        private static XElement Find(XDocument document, string section, string key, bool create)
        {
            XElement element = document.Root;
            // Empty parts are dropped, so an empty section addresses the key under the root, and a
            // section such as General\Sub with key Name walks General, Sub, Name.
            foreach (string name in (section + "\\" + key).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XElement child = element.Element(name);
                if (child == null)
                {
                    if (!create)
                    {
                        return null;
                    }
                    child = new XElement(name);
                    element.Add(child);
                }
                element = child;
            }
            return element;
        }
    }
}

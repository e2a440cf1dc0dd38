// Stand-in for the host's structured storage: an XML document with a cursor, values as
// attributes of the current element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Lornevia.CommonAndInterfaces.Interop.StructuredParameterStorage;

namespace Lornevia.CommonAndInterfaces.Utility
{
    public class XmlStructuredStorage : IHierarchicalParameterStg2, IXmlStructuredStorage
    {
        private XmlDocument document;
        private XmlElement current;

        public XmlStructuredStorage()
        {
        }

        private XmlStructuredStorage(XmlDocument document, XmlElement current)
        {
            this.document = document;
            this.current = current;
        }

        /// <summary>
        /// Null when the file is missing or holds no XML.
        /// </summary>
        public static XmlStructuredStorage CreateFromFile(string path)
        {
            if (!File.Exists(path))
                return null;

            XmlDocument document = new XmlDocument();
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    document.Load(stream);
                }
            }
            catch (XmlException)
            {
                return null;
            }
            return new XmlStructuredStorage(document, document.DocumentElement);
        }

        public bool Save(string path)
        {
            try
            {
                document.Save(path);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public void InitializeEmpty(string rootName, ref string name, ref int handle)
        {
            document = new XmlDocument();
            current = (XmlElement)document.AppendChild(document.CreateElement(rootName));
            name = rootName;
        }

        /// <summary>
        /// Moves into the first child of that name, created when absent.
        /// </summary>
        public bool NavigateDown(string name)
        {
            XmlElement child = current[name];
            if (child == null)
                child = (XmlElement)current.AppendChild(document.CreateElement(name));

            current = child;
            return true;
        }

        public bool NavigateUp()
        {
            XmlElement parent = current.ParentNode as XmlElement;
            if (parent == null)
                return false;

            current = parent;
            return true;
        }

        /// <summary>
        /// Adds a new child of that name and moves into it.
        /// </summary>
        public bool AppendStorage(string name)
        {
            current = (XmlElement)current.AppendChild(document.CreateElement(name));
            return true;
        }

        public void SetValue(string name, string value)
        {
            current.SetAttribute(name, value);
        }

        public T GetValue<T>(string name, T defaultValue)
        {
            if (!current.HasAttribute(name))
                return defaultValue;

            return (T)Convert.ChangeType(current.GetAttribute(name), typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each child of that name as a storage of this document whose cursor is that child.
        /// </summary>
        public IEnumerable GetSubStoragesByName(string name)
        {
            List<XmlStructuredStorage> storages = new List<XmlStructuredStorage>();
            foreach (XmlNode node in current.ChildNodes)
            {
                if (node.Name == name && node is XmlElement)
                    storages.Add(new XmlStructuredStorage(document, (XmlElement)node));
            }
            return storages;
        }
    }
}

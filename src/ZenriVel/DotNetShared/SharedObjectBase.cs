/*
 * Base of every object kept in the shared settings file. Each object has a unique id and a name.
 * WriteXml writes one element carrying the id and every public property that has a setter and no
 * XmlIgnore as attributes, then the subclass's child elements; ReadXml sets the same properties
 * back and hands the child elements to ReadXmlCollections.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace ZenriVel.DotNetShared
{
    public abstract class SharedObjectBase
    {
        protected SharedObjectBase(string newid)
        {
            id = string.IsNullOrEmpty(newid) ? Guid.NewGuid().ToString("N") : newid;
        }

        [XmlIgnore]
        public string id { get; }

        public string Name { get; set; }

        public virtual void Init()
        {
        }

        public virtual void WriteXmlCollections(XmlWriter writer)
        {
        }

        public virtual void ReadXmlCollections(XmlReader reader)
        {
        }

        private PropertyInfo[] XmlProperties()
        {
            return Array.FindAll(GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance),
                p => p.CanRead && p.GetSetMethod(true) != null && p.GetIndexParameters().Length == 0
                     && !p.IsDefined(typeof(XmlIgnoreAttribute), true)
                     && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string) || p.PropertyType == typeof(Color)));
        }

        public void WriteXml(XmlWriter writer, string tag)
        {
            writer.WriteStartElement(tag);
            writer.WriteAttributeString("id", id);
            foreach (var p in XmlProperties())
            {
                object value = p.GetValue(this);
                if (value is Color)
                    value = ((Color)value).ToArgb();
                if (value != null)
                    writer.WriteAttributeString(p.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            WriteXmlCollections(writer);
            writer.WriteEndElement();
        }

        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            foreach (var p in XmlProperties())
            {
                string text = reader.GetAttribute(p.Name);
                if (text == null)
                    continue;
                object value;
                if (p.PropertyType.IsEnum)
                    value = Enum.Parse(p.PropertyType, text);
                else if (p.PropertyType == typeof(Color))
                    value = Color.FromArgb(Convert.ToInt32(text, CultureInfo.InvariantCulture));
                else
                    value = Convert.ChangeType(text, p.PropertyType, CultureInfo.InvariantCulture);
                p.SetValue(this, value);
            }
            bool empty = reader.IsEmptyElement;
            reader.Read();
            if (!empty)
                ReadXmlCollections(reader);
        }
    }
}

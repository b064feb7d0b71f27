/*
 * A list of shared objects of one type. Each object is saved as an element named after its type,
 * which is also the collection's XmlTag, so a reader that meets that tag hands the element back to
 * ReadXmlObject.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ZenriVel.DotNetShared
{
    public interface ISharedObjectCollection
    {
        string XmlTag { get; }
        void WriteXml(XmlWriter writer);
        void ReadXmlObject(XmlReader reader);
        void InitCollection();
        void ClearCollection();
    }

    public class SharedObjectCollection<T> : ISharedObjectCollection where T : SharedObjectBase
    {
        private readonly List<T> m_objects = new List<T>();

        public string XmlTag => typeof(T).Name;

        public int Count => m_objects.Count;

        public string Add(T obj)
        {
            m_objects.Add(obj);
            return obj.id;
        }

        public T FindById(string id)
        {
            return m_objects.Find(o => o.id == id);
        }

        public T FindByName(string name)
        {
            return m_objects.Find(o => o.Name == name);
        }

        /// <summary>
        /// A name already taken gets " (2)", " (3)" and so on until it is free.
        /// </summary>
        public string CreateUniqueName(string name)
        {
            string newName = name;
            for (int i = 2; FindByName(newName) != null; i++)
                newName = name + " (" + i + ")";
            return newName;
        }

        public List<T> ObjecList()
        {
            return new List<T>(m_objects);
        }

        /// <summary>
        /// Builds an object from the element the reader is on, keeping its saved id, and adds it.
        /// </summary>
        public T ReturnNewXmlObject(XmlReader reader)
        {
            reader.MoveToContent();
            var obj = (T)Activator.CreateInstance(typeof(T), reader.GetAttribute("id"));
            obj.ReadXml(reader);
            Add(obj);
            return obj;
        }

        public void ReadXmlObject(XmlReader reader)
        {
            ReturnNewXmlObject(reader);
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (var obj in m_objects)
                obj.WriteXml(writer, XmlTag);
        }

        public void InitCollection()
        {
            foreach (var obj in m_objects)
                obj.Init();
        }

        public void ClearCollection()
        {
            m_objects.Clear();
        }
    }
}

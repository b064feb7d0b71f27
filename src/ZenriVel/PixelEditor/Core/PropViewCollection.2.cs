/*
 * Keeps named views, each mapping a prop id string to an integer rank, and round-trips them
 * through XML. GetView creates a view on first request, so callers can fill it directly. WriteXml
 * emits one PropView element per view with a ViewMember child per entry, and ReadXml rebuilds
 * views from elements of the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ZenriVel.PixelEditor.Core
{
    public class PropViewCollection
    {
        private const string XmlTag = "PropView";
        private const string XmlSubTag = "ViewMember";

        /// <summary>
        /// The outer key is the view name; the inner dictionary maps prop id to rank.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> m_views = new Dictionary<string, Dictionary<string, int>>();

        public void DeleteView(string viewName) { m_views.Remove(viewName); }

        public int GetCount(string viewName)
        {
            Dictionary<string, int> view;
            return m_views.TryGetValue(viewName, out view) ? view.Count : 0;
        }

        public string[] GetViewNames() { return m_views.Keys.ToArray(); }

        public bool HasName(string viewName) { return m_views.ContainsKey(viewName); }

        /// <summary>
        /// A missing view is added empty rather than reported, so after this call HasName returns
        /// true for viewName.
        /// </summary>
        public Dictionary<string, int> GetView(string viewName)
        {
            Dictionary<string, int> view;
            if (!m_views.TryGetValue(viewName, out view))
            {
                view = new Dictionary<string, int>();
                m_views.Add(viewName, view);
            }
            return view;
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (var view in m_views)
            {
                writer.WriteStartElement(XmlTag);
                writer.WriteAttributeString("name", view.Key);
                foreach (var entry in view.Value)
                {
                    writer.WriteStartElement(XmlSubTag);
                    writer.WriteAttributeString("PropId", entry.Key);
                    writer.WriteAttributeString("Rank", entry.Value.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        public void ReadXml(XmlReader reader)
        {
            string name;
            Dictionary<string, int> view = null;
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                switch (reader.Name)
                {
                    // Each PropView start element opens a fresh dictionary. A duplicate name makes
                    // Dictionary.Add throw. An empty or missing name leaves the view unstored, so
                    // its ViewMember entries go into a dictionary that nothing keeps.
                    case XmlTag:
                        name = reader.GetAttribute("name");
                        view = new Dictionary<string, int>();
                        if (!string.IsNullOrEmpty(name)) m_views.Add(name, view);
                            break;
                    case XmlSubTag:
                        var pId = reader.GetAttribute("PropId");
                        // Members that come before any PropView, or that have no PropId, are
                        // skipped.
                        if (string.IsNullOrEmpty(pId) || view == null) break;
                        var attr = reader.GetAttribute("Rank");
                        // A missing Rank reads as 1, and non-numeric text makes Convert.ToInt32
                        // throw.
                        var rank = string.IsNullOrEmpty(attr) ? 1 : Convert.ToInt32(attr);
                        view.Add(pId, rank);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
    
}

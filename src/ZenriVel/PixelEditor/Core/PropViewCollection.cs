/*
 * Stores named views, where each view maps a fixture id to a rank, and saves them to XML. Each
 * view becomes a "PropView" element with one "ViewMember" child per member. GetView is the only
 * method that creates a view, and it returns the live dictionary, so callers change a view by
 * editing that dictionary directly. ReadXml adds to the views already held and does not clear them
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenriVel.PixelEditor.Core;
using ZenriVel.PixelEditor.Effects;
using System.Xml.Serialization;
using System.Xml;

namespace ZenriVel.PixelEditor.Core
{
    public class PropViewCollection
    {
        private readonly Dictionary<string, Dictionary<string, int>> m_views = new Dictionary<string, Dictionary<string, int>>();
        private const string XmlTag = "PropView";
        private const string XmlSubTag = "ViewMember";

        public void DeleteView(string viewName)
        {
            m_views.Remove(viewName);
        }

        public int GetCount(string viewName)
        {
            Dictionary<string, int> propViewIds;
            return m_views.TryGetValue(viewName, out propViewIds) ? propViewIds.Count : 0;
        }

        public string[] GetViewNames()
        {
            return m_views.Keys.ToArray();
        }

        public bool HasName(string viewName)
        {
            return m_views.ContainsKey(viewName);
        }

        /// <summary>
        /// Asking for an unknown name creates and stores an empty view, so afterwards HasName
        /// returns true for it even if nothing is ever added.
        /// </summary>
        public Dictionary<string, int>  GetView(string viewName)
        {
            Dictionary<string, int> propViewIds;
            if (!m_views.TryGetValue(viewName,out propViewIds))
            {
                propViewIds = new Dictionary<string, int>();
                m_views.Add(viewName, propViewIds);
            }
            return propViewIds;
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (KeyValuePair<string, Dictionary<string, int>> view in m_views)
            {
                writer.WriteStartElement(XmlTag);
                writer.WriteAttributeString("name", view.Key);
                foreach (KeyValuePair<string, int> propView in view.Value)
                {
                    writer.WriteStartElement(XmlSubTag);
                    writer.WriteAttributeString("PropId", propView.Key);
                    writer.WriteAttributeString("Rank", propView.Value.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        public void ReadXml(XmlReader reader)
        {
            string viewName;
            Dictionary<string, int> view=null;
            // Reads until the end of the reader, matching elements by name without regard to
            // nesting. Each "ViewMember" goes into the most recent "PropView" before it.
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case XmlTag:
                            viewName = reader.GetAttribute("name");
                            // A view with no name gets a new dictionary that is never stored, so
                            // the members that follow it are read and then dropped. A view name
                            // that is already present makes Add throw.
                            view = new Dictionary<string, int>();
                            if (string.IsNullOrEmpty(viewName))
                                continue;
                            m_views.Add(viewName, view);
                            break;
                        case XmlSubTag:
                            string propId = reader.GetAttribute("PropId");
                            if (string.IsNullOrEmpty(propId) || view == null)
                                continue;
                            string rank = reader.GetAttribute("Rank");
                            // A member with no Rank attribute gets rank 1. A PropId that appears
                            // twice in the same view makes Add throw.
                            int rankval = string.IsNullOrEmpty(rank) ? 1 : Convert.ToInt32(rank);
                            view.Add(propId,rankval);
                            break;
                    }
                }
            }
        }
    }
}

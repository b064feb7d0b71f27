/*
 * A preview: the props and prop groups laid out together, the named prop views, and the
 * background picture with its brightness. Init builds every prop, resolves every group's members
 * and tells listeners the props changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// Brightness and BackgroundFile are saved as attributes through SharedObjectBase, while props,
    /// groups and views are written as child elements by WriteXmlCollections.
    /// </summary>
    public class PreviewClass : SharedObjectBase
    {
        public readonly SharedObjectCollection<PropClass> props = new SharedObjectCollection<PropClass>();
        public readonly SharedObjectCollection<PropGroup> propGroups = new SharedObjectCollection<PropGroup>();
        public readonly PropViewCollection propViews = new PropViewCollection();
        public readonly PreviewVertexBuffer vbo = new PreviewVertexBuffer();
        private const string PropViewsTag = "PropViews";

        /// <summary>
        /// With no id, the base constructor makes a fresh one; the id overload keeps a saved id
        /// when the preview is read back.
        /// </summary>
        public PreviewClass() : base(null)
        {
        }

        public PreviewClass(string newid) : base(newid)
        {
        }

        public int Brightness { get; set; }

        public string BackgroundFile { get; set; }

        /// <summary>
        /// Not saved; it is stamped each time Init runs.
        /// </summary>
        [XmlIgnore]
        public DateTime LastChangeTime { get; private set; }

        public event EventHandler PropsChanged;

        public override void Init()
        {
            // Props are initialised before any group is resolved against them.
            props.InitCollection();
            // Groups read from XML hold only ids until they are resolved here.
            foreach (var group in propGroups.ObjecList().Where(group => group.PropCount == 0))
                group.InitPropList(this);
            LastChangeTime = DateTime.UtcNow;
            // Listeners run after LastChangeTime is updated, so they see the new time.
            PropsChanged?.Invoke(this, EventArgs.Empty);
        }

        public List<PropGroup> GetParentGroups(PropClass prop)
        {
            // A prop that no group contains gives an empty list.
            return propGroups.ObjecList().Where(group => group.Contains(prop)).ToList();
        }

        public static string Channel2String(int devtype, int netnum, int unitnum, int circuit)
        {
            return SequenceClass.Channel2String(devtype, netnum, unitnum, circuit);
        }

        public override void WriteXmlCollections(XmlWriter writer)
        {
            props.WriteXml(writer);
            propGroups.WriteXml(writer);
            // Prop views are wrapped in their own PropViews element, while props and groups are
            // written as bare elements named after their types.
            writer.WriteStartElement(PropViewsTag);
            propViews.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXmlCollections(XmlReader reader)
        {
            // Walks the child elements until the parent's end tag; an element with an unknown name
            // is skipped.
            while (reader.IsStartElement())
            {
                using (XmlReader subTree = reader.ReadSubtree())
                {
                    // The name is checked before the subtree is read, while the reader still sits
                    // on the element's start tag.
                    if (reader.Name == props.XmlTag)
                        props.ReadXmlObject(subTree);
                    else if (reader.Name == propGroups.XmlTag)
                        propGroups.ReadXmlObject(subTree);
                    else if (reader.Name == PropViewsTag)
                        propViews.ReadXml(subTree);
                }
                // Once the subtree is disposed, this moves past the finished element to the next
                // sibling.
                reader.Read();
            }
        }
    }
}

/*
 * Combines several props into one group that effects draw across as a single buffer. It keeps the
 * member props, the member ids read from XML, and the group's outer boundary in preview
 * coordinates. The buffer size follows Arrangement: members side by side, members stacked, or the
 * boundary scaled by the preview resolution. Members are set directly through UpdateProps or
 * AddProp, or in two steps: ReadXmlCollections stores ids and InitPropList later resolves them
 * against a preview. Each member's channel offset comes from its position in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Core {
    public class PropGroup : SharedObjectBase, IPropOrGroup {
        /// <summary>
        /// Members in order; the order sets each member's channel offset.
        /// </summary>
        protected readonly List<PropClass> m_PropList = new List<PropClass>();
        /// <summary>
        /// Ids read from XML, held until InitPropList turns them into props.
        /// </summary>
        protected readonly List<string> m_PropIds = new List<string>();

        public PropGroup() : base(null) {
            // Set defaults
            EffectBulbSize = 1;
            PreviewResFactor = 1;
        }

        public PropGroup(string newid) : base(newid) { 
            // Set defaults
            EffectBulbSize = 1;
            PreviewResFactor = 1;
        }

        public PropGroupArrangement Arrangement { get; set; }

        public int EffectBulbSize { get; set; }

        public int PreviewResFactor { get; set; }
        /// <summary>
        /// Buffer cells per preview unit: factor 1 gives 25, factor 2 gives 50.
        /// </summary>
        public int PreviewResMultiplier => PreviewResFactor * 25;

        public event EventHandler OnUpdate;
        protected virtual void OnGroupUpdate(EventArgs e) {
            var handler = OnUpdate;
            handler?.Invoke(this, e);
        }

        public void AddProp(PropClass prop) {
            m_PropList.Add(prop);
        }

        public PropSequenceMethod SequenceMethod => PropSequenceMethod.PixelEditor;

        /// <summary>
        /// Horizontal takes the tallest member, Vertical and Nested add the member heights, and
        /// Preview scales the boundary height; any arrangement not listed yields 0. Example:
        /// Preview with bounds -1 to 1 and factor 1 gives (int)(2 * 25) + 1 = 51.
        /// </summary>
        public int BufferHt {
            get {
                var totalHt = 0;
                switch (Arrangement) {
                    case PropGroupArrangement.Horizontal:
                        foreach (var prop in m_PropList) {
                            totalHt = Math.Max(totalHt, prop.BufferHt);
                        }

                        break;

                    case PropGroupArrangement.Vertical:
                    case PropGroupArrangement.Nested:
                        foreach (var prop in m_PropList) {
                            totalHt += prop.BufferHt;
                        }

                        break;

                    case PropGroupArrangement.Preview:
                        totalHt = (int) (propBoundaryHeight * PreviewResMultiplier) + 1;
                        break;
                }

                return totalHt;
            }
        }

        /// <summary>
        /// Mirror of BufferHt: Horizontal adds the member widths, while Vertical and Nested take
        /// the widest member. Example: members 10 and 20 wide give 30 side by side and 20 stacked.
        /// </summary>
        public int BufferWi {
            get {
                var totalWi = 0;
                switch (Arrangement) {
                    case PropGroupArrangement.Horizontal:
                        foreach (var prop in m_PropList) {
                            totalWi += prop.BufferWi;
                        }

                        break;

                    case PropGroupArrangement.Vertical:
                    case PropGroupArrangement.Nested:
                        foreach (var prop in m_PropList) {
                            totalWi = Math.Max(totalWi, prop.BufferWi);
                        }

                        break;

                    case PropGroupArrangement.Preview:
                        totalWi = (int) (propBoundaryWidth * PreviewResMultiplier) + 1;
                        break;
                }

                return totalWi;
            }
        }

        // Effect boundaries
        [XmlIgnore] public float propBoundaryLeft { get; private set; }
        [XmlIgnore] public float propBoundaryRight { get; private set; }
        [XmlIgnore] public float propBoundaryBottom { get; private set; }
        [XmlIgnore] public float propBoundaryTop { get; private set; }
        public float propBoundaryWidth => propBoundaryRight - propBoundaryLeft;
        public float propBoundaryHeight => propBoundaryTop - propBoundaryBottom;

        /// <summary>
        /// Sizes are read before and after recomputing the boundary, and OnUpdate is raised only
        /// when the buffer width or height differs.
        /// </summary>
        public void UpdateBoundaries() {
            var lastWi = BufferWi;
            var lastHt = BufferHt;
            UpdateBoundariesPrivate();

            if (lastWi != BufferWi || lastHt != BufferHt) {
                OnGroupUpdate(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each edge starts at the opposite extreme so the members alone set it. Example: one member spanning 0.2 to 0.5
        /// across gives left 0.2 and right 0.5. An empty group gets the box -1 to 1 on both axes.
        /// </summary>
        private void UpdateBoundariesPrivate() {
            if (m_PropList.Count == 0) {
                propBoundaryLeft = -1.0f;
                propBoundaryRight = 1.0f;
                propBoundaryBottom = -1.0f;
                propBoundaryTop = 1.0f;
                return;
            }

            propBoundaryLeft = float.MaxValue;
            propBoundaryRight = float.MinValue;
            propBoundaryBottom = float.MaxValue;
            propBoundaryTop = float.MinValue;
            foreach (var prop in m_PropList) {
                propBoundaryLeft = Math.Min(propBoundaryLeft, prop.propBoundaryLeft);
                propBoundaryRight = Math.Max(propBoundaryRight, prop.propBoundaryRight);
                propBoundaryBottom = Math.Min(propBoundaryBottom, prop.propBoundaryBottom);
                propBoundaryTop = Math.Max(propBoundaryTop, prop.propBoundaryTop);
            }
        }

        public PropStringType StringType => PropStringType.RGB;

        /// <summary>
        /// Returns the live list, so changes made by the caller change the group.
        /// </summary>
        public List<PropClass> GetPropList() {
            return m_PropList;
        }

        public List<string> GetPropIdList() {
            return m_PropList.Select(prop => prop.id).ToList();
        }

        /// <summary>
        /// Replaces all members and raises OnUpdate whether or not the size changed.
        /// </summary>
        public void UpdateProps(IEnumerable<PropClass> propList) {
            m_PropList.Clear();
            m_PropList.AddRange(propList);
            LastInitTime = DateTime.UtcNow;
            UpdateBoundariesPrivate();
            OnGroupUpdate(EventArgs.Empty);
        }

        /// <summary>
        /// Only a PropClass can be a member; passing a group returns false.
        /// </summary>
        public bool Contains(IPropOrGroup iprop) {
            var prop = iprop as PropClass;
            return prop != null && m_PropList.Contains(prop);
        }

        /// <summary>
        /// Adds up the channels of all members listed before prop. Example: members with 3, 6 and 9
        /// channels get offsets 0, 3 and 9. A prop not in the group gets the total of all members.
        /// </summary>
        public int ChannelOffset(PropClass prop) {
            var chanOffset = 0;
            for (var i = 0; i < m_PropList.Count && m_PropList[i] != prop; i++) {
                chanOffset += m_PropList[i].TotalChannels();
            }

            return chanOffset;
        }

        public int PropCount => m_PropList.Count;

        [XmlIgnore] public DateTime LastInitTime { get; private set; }

        public string ChannelString(int index) => String.Empty;

        public int TotalChannels() {
            var total = 0;
            foreach (var prop in m_PropList) {
                total += prop.TotalChannels();
            }

            return total;
        }

        public override void WriteXmlCollections(XmlWriter writer) {
            foreach (var prop in m_PropList) {
                writer.WriteStartElement("prop");
                writer.WriteAttributeString("id", prop.id);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Collects the id of each prop element while the reader stays on start elements; other
        /// elements are stepped over. Ids are only stored here, and InitPropList must follow to
        /// build the members.
        /// </summary>
        public override void ReadXmlCollections(XmlReader reader) {
            while (reader.IsStartElement()) {
                var name = reader.Name;
                if (name == "prop") {
                    m_PropIds.Add(reader.GetAttribute("id"));
                }

                reader.Read();
            }
        }

        /// <summary>
        /// Ids with no matching prop in the preview are dropped. Unlike UpdateProps, this raises no
        /// OnUpdate.
        /// </summary>
        public void InitPropList(PreviewClass preview) {
            LastInitTime = DateTime.UtcNow;
            m_PropList.Clear();
            foreach (var propId in m_PropIds) {
                var prop = preview.props.FindById(propId);
                if (prop != null) {
                    m_PropList.Add(prop);
                }
            }

            UpdateBoundariesPrivate();
        }

        #region IPropOrGroup Members

        string IPropOrGroup.id => id;

        string IPropOrGroup.Name => Name;

        #endregion
    }
}

/*
 * Models one display prop, turning shape settings (Shape, Parm1 to Parm3, StartLocation,
 * StringType, ChannelGrid) into a list of nodes, each holding its string number, control channels,
 * a cell in a width-by-height buffer grid and one or more model coordinates centred on the origin.
 * Init clears the nodes, parses ChannelGrid into per-string start channels, then dispatches on
 * Shape to one builder that sets the buffer size, creates the nodes and appends their coordinates.
 * Offset, scale and rotation live on the prop; UpdateScreenCoordinates hands the prop to every
 * node and gathers the overall bounding box, so each move, scale or rotate ends by calling it.
 * Freeform line shapes keep editable line points, spread bulbs along them, and save them as XML
 * point elements. ChannelLayoutHtml renders the buffer grid as an HTML table of node, string and
 * channel labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;
using System.Xml;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// Acts as a group of one for IPropOrGroup: PropCount is 1, Arrangement is none, and
    /// GetPropList returns a list that holds only this prop.
    /// </summary>
    public class PropClass : SharedObjectBase, IComparable<PropClass>, IPropOrGroup
    {
        /// <summary>
        /// Bulb sizes are clamped to 1 through their maximum by the property setters; SetBulbSize
        /// derives the effect size from the preview size using the ratio of the two maximums.
        /// </summary>
        public const int PreviewBulbSizeDefault = 2;
        public const int EffectBulbSizeDefault = 1;
        public const int MaxPreviewBulbSize = 100;
        public const int MaxEffectBulbSize = 10;

        /// <summary>
        /// EntryPerString means each ChannelGrid entry gives the first channel of a whole string
        /// and later channels are counted on from it; EntryPerChannel means the grid lists every
        /// channel of every string one by one.
        /// </summary>
        private enum StringStartStyles
        {
            EntryPerString = 0,
            EntryPerChannel = 1,
        }

        public PropSequenceMethod SequenceMethod { get; set; }
        public PropTraditionalType TraditionalType { get; set; }
        public PropShapeType ShapeType { get; set; }

        private PropStringType _StringType;
        /// <summary>
        /// Setting the string type recomputes offsetR, offsetG and offsetB, because their meaning
        /// depends on it.
        /// </summary>
        public PropStringType StringType
        {
            get
            {
                return _StringType;
            }
            set
            {
                _StringType = value;
                UpdateRgbOffsets();
            }
        }

        /// <summary>
        /// With this default, IndexOf finds uppercase R, G and B at positions 0, 1 and 2; the
        /// lowercase r later in the text is not matched, because char IndexOf is case-sensitive.
        /// </summary>
        private string _RgbOrder = "RGB order";
        public string RgbOrder
        {
            get
            {
                return _RgbOrder;
            }
            set
            {
                _RgbOrder = value;
                UpdateRgbOffsets();
            }
        }

        public byte Opacity { get; set; }
        public string Shape { get; set; }
        /// <summary>
        /// The meaning of Parm1, Parm2 and Parm3 depends on the shape; each Init method reads them
        /// differently, for example strings, nodes per string and folds per string for matrices, or
        /// segments and bulb count for lines.
        /// </summary>
        public int Parm1 { get; set; }
        public int Parm2 { get; set; }
        public int Parm3 { get; set; }
        public string StartLocation { get; set; }
        public LORDeviceType DeviceType { get; set; }
        public bool IndividualChannels { get; set; }
        public bool SeparateIds { get; set; }
        public int CustomWidth { get; set; }
        public int CustomHeight { get; set; }
        public string CustomGrid { get; set; }
        public string ChannelGrid { get; set; }
        public string Comment { get; set; }
        public PropBulbShapes BulbShape { get; set; }
        /// <summary>
        /// Used as the channels-per-unit (LOR) or per-universe (DMX) wrap size when SetNodeChannels
        /// turns a running channel number into a unit or network and a circuit.
        /// </summary>
        public int MaxChannels { get; set; }

        /// <summary>
        /// Alias of MaxChannels, kept out of XML so the value is serialized only once.
        /// </summary>
        [XmlIgnore]
        public int DmxChannels
        {
            get
            {
                return MaxChannels;
            }
            set
            {
                MaxChannels = value;
            }
        }

        /// <summary>
        /// Position of the red, green and blue values within a node's three-channel group; not
        /// serialized because UpdateRgbOffsets rebuilds them from StringType and RgbOrder.
        /// </summary>
        [XmlIgnore]
        public int offsetR { get; private set; }

        [XmlIgnore]
        public int offsetG { get; private set; }

        [XmlIgnore]
        public int offsetB { get; private set; }

        /// <summary>
        /// For RGB strings each offset is where its letter sits in RgbOrder, so "GRB" gives R=1,
        /// G=0, B=2; a missing letter yields -1 from IndexOf. DumbRGB is fixed at 0, 1, 2, and
        /// every other type puts all three at 0.
        /// </summary>
        private void UpdateRgbOffsets()
        {
            switch (StringType)
            {
                case PropStringType.RGB:
                    offsetR = RgbOrder.IndexOf('R');
                    offsetG = RgbOrder.IndexOf('G');
                    offsetB = RgbOrder.IndexOf('B');
                    break;
                case PropStringType.DumbRGB:
                    offsetR = 0;
                    offsetG = 1;
                    offsetB = 2;
                    break;
                default:
                    offsetR = offsetG = offsetB = 0;
                    break;
            }
        }

        /// <summary>
        /// Translation of the prop, handed to each node through UpdateScreenCoordinates along with
        /// scale and rotation.
        /// </summary>
        public float offsetX { get; private set; }

        public float offsetY { get; private set; }

        /// <summary>
        /// The setter floors the scale at 0.001, so shrinking operations such as ChangeScale can
        /// never reach zero or flip the prop.
        /// </summary>
        private float _ScaleX = 1f;
        public float ScaleX
        {
            get
            {
                return _ScaleX;
            }
            private set
            {
                _ScaleX = Math.Max(0.001f, value);
            }
        }

        private float _ScaleY = 1f;
        public float ScaleY
        {
            get
            {
                return _ScaleY;
            }
            private set
            {
                _ScaleY = Math.Max(0.001f, value);
            }
        }

        /// <summary>
        /// Snapshot taken by SaveLocationState; HasMoved and HasScaled compare the live values
        /// against it. Until the first snapshot these are 0, so HasScaled reports true even at the
        /// default scale of 1.
        /// </summary>
        float saveScaleX;
        float saveScaleY;
        float saveOffsetX;
        float saveOffsetY;

        public void SaveLocationState()
        {
            saveOffsetX = offsetX;
            saveOffsetY = offsetY;
            saveScaleX = ScaleX;
            saveScaleY = ScaleY;
        }

        public PointF GetSavedScale()
        {
            return new PointF(saveScaleX, saveScaleY);
        }

        public PointF GetScale()
        {
            return new PointF(ScaleX, ScaleY);
        }

        /// <summary>
        /// Passes through the clamping setters, and unlike ScaleTo does not skip freeform shapes.
        /// </summary>
        public void SetScale(PointF newScale)
        {
            ScaleX = newScale.X;
            ScaleY = newScale.Y;
            UpdateScreenCoordinates();
        }

        public PointF GetSavedOffset()
        {
            return new PointF(saveOffsetX, saveOffsetY);
        }

        public PointF GetOffset ()
        {
          return new PointF (offsetX, offsetY);
        }

        public void SetOffset (PointF newOffset)
        {
          offsetX = newOffset.X;
          offsetY = newOffset.Y;
          UpdateScreenCoordinates ();
        }

        public bool HasMoved ()
        {
            return offsetX != saveOffsetX || offsetY != saveOffsetY;
        }

        public bool HasScaled ()
        {
            return ScaleX != saveScaleX || ScaleY != saveScaleY;
        }

        /// <summary>
        /// Changed only by RotateTo and RotateLineCoords, and reset to zero by ResetAll and
        /// InitLines.
        /// </summary>
        public double Radians { get; private set; }

        /// <summary>
        /// Sign is inverted: Radians of π/2 reads as -90 degrees.
        /// </summary>
        public double RotationInDegrees
        {
            get
            {
                return -180.0 * Radians / Math.PI;
            }
        }

        private int _PreviewBulbSize = PreviewBulbSizeDefault;
        public int PreviewBulbSize
        {
            get
            {
                return _PreviewBulbSize;
            }
            set
            {
                _PreviewBulbSize = Math.Max(1, Math.Min(MaxPreviewBulbSize, value));
            }
        }

        private int _EffectBulbSize = EffectBulbSizeDefault;
        public int EffectBulbSize
        {
            get
            {
                return _EffectBulbSize;
            }
            set
            {
                _EffectBulbSize = Math.Max(1, Math.Min(MaxEffectBulbSize, value));
            }
        }

        /// <summary>
        /// The effect size is scaled by 10/100 with integer division and then clamped: 50 gives
        /// preview 50 and effect 5, 5 gives effect 0 which clamps to 1, and 200 gives preview 100
        /// and effect 10.
        /// </summary>
        public void SetBulbSize(int newsize)
        {
            PreviewBulbSize = newsize;
            EffectBulbSize = PreviewBulbSize * MaxEffectBulbSize / MaxPreviewBulbSize;
        }

        public bool IsGroupable
        {
            get
            {
                return true;
            }
        }

        public static Color DefaultCustomBulbColor = Color.FromArgb(255, 255, 128); // this is the default custom bulb color used in the app
        /// <summary>
        /// Names matched by the switch in Init. Init also accepts "Line-Horizontal" and
        /// "Line-Vertical", which are not listed here and are rewritten into matrix shapes.
        /// </summary>
        public static string[] PredefinedShapes = { "Arch", "Bulbs", "Candycane-Left", "Candycane-Right", "Fan", "Firestick", "Lines-Closed Shape", "Lines-Connected", "Lines-Unconnected", "Matrix-Horizontal", "Matrix-Vertical", "Spokes", "Star", "Tree 90", "Tree 180", "Tree 270", "Tree 360 wedges", "Tree 360 up&over", "Window Frame", "Wreath" };

        /// <summary>
        /// Rebuilt on each Init. Depending on the string type there is one entry per RGB pixel or
        /// one per whole string, so its count is not always the bulb count.
        /// </summary>
        private readonly List<PropNodeClass> m_NodeList = new List<PropNodeClass>();
        public List<PropNodeClass> NodeList
        {
            get
            {
                return m_NodeList;
            }
        }

        public int NodeCount
        {
            get
            {
                return m_NodeList.Count;
            }
        }

        /// <summary>
        /// Set only by InitCustom: the index of the node created for the smallest grid value.
        /// </summary>
        private int m_FirstNodeIdx;
        public int FirstNodeIdx
        {
            get
            {
                return m_FirstNodeIdx;
            }
        }

        /// <summary>
        /// Parsed from ChannelGrid by PopulateStringStartList, one element per ';' entry; stays
        /// null while ChannelGrid has never held text, and SetNodeChannels then assigns placeholder
        /// channels.
        /// </summary>
        private ChannelStruct[] arStringStart;

        /// <summary>
        /// ResetAll fills this with the prop itself.
        /// </summary>
        private List<PropClass> m_PropList = new List<PropClass>();

        public List<PropClass> GetPropList()
        {
            return m_PropList;
        }

        public int PropCount
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Stamped in UTC at the start of each Init.
        /// </summary>
        [XmlIgnore]
        public DateTime LastInitTime { get; private set; }

        private string m_TraditionalColors;


        private List<Color> _TraditionalColorList = new List<Color>();
        public List<Color> TraditionalColorList
        {
            get
            {
                return _TraditionalColorList;
            }
        }

        /// <summary>
        /// Written only through SetBufferSize by the Init methods; ChannelLayoutHtml uses them as
        /// the grid dimensions and node BufferX and BufferY index into them.
        /// </summary>
        [XmlIgnore]
        public int BufferHt { get; private set; }

        [XmlIgnore]
        public int BufferWi { get; private set; }

        /// <summary>
        /// Chosen by SetStringStartStyle before nodes are created, or forced to EntryPerChannel by
        /// InitCustom for traditional strings.
        /// </summary>
        private StringStartStyles StringStartStyle;

        public PropGroupArrangement Arrangement
        {
            get
            {
                return PropGroupArrangement.none;
            }
        }

        public Color CustomBulbColor { get; set; }

        /// <summary>
        /// Parses a comma list with no trimming, so entries must match exactly. "Green" maps to
        /// Color.Lime, "Custom" copies CustomBulbColor as it is at the time of setting, so a later
        /// color change does not reach the list, and any other entry goes through Color.FromName.
        /// For Blend strings the list length becomes ChannelsPerNode.
        /// </summary>
        public string TraditionalColors
        {
            get
            {
                return m_TraditionalColors;
            }
            set
            {
                m_TraditionalColors = value;
                TraditionalColorList.Clear();
                if (!String.IsNullOrEmpty(TraditionalColors))
                {
                    string[] sa = TraditionalColors.Split(new char[] { ',' });
                    foreach (string ch in sa)
                    {
                        if (ch == "Green")
                        {
                            TraditionalColorList.Add(Color.Lime);
                        }
                        else if (ch == "Custom")
                        {
                            TraditionalColorList.Add(CustomBulbColor);
                        }
                        else
                        {
                            TraditionalColorList.Add(Color.FromName(ch));
                        }
                    }
                }
            }
        }

        private string m_DimmingCurveName = DimmingCurveCollection.DefaultCurveName;
        /// <summary>
        /// Setting the name also fetches the matching curve table, so ApplyDimmingCurve always uses
        /// the curve for the current name.
        /// </summary>
        public string DimmingCurveName
        {
            get
            {
                return m_DimmingCurveName;
            }
            set
            {
                m_DimmingCurveName = value;
                m_DimmingCurve = DimmingCurveCollection.GetCurve(m_DimmingCurveName);
            }
        }

        private byte[] m_DimmingCurve = DimmingCurveCollection.LinearCurve;
        /// <summary>
        /// Uses the 0 to 255 input level as an index into the curve table and returns the stored
        /// level.
        /// </summary>
        public byte ApplyDimmingCurve(byte value)
        {
            return m_DimmingCurve[value];
        }

        /// <summary>
        /// Bounding box of all nodes after offset, scale and rotation; recomputed by every
        /// UpdateScreenCoordinates call and never serialized.
        /// </summary>
        [XmlIgnore]
        public float propBoundaryLeft { get; private set; }

        [XmlIgnore]
        public float propBoundaryRight { get; private set; }

        [XmlIgnore]
        public float propBoundaryBottom { get; private set; }

        [XmlIgnore]
        public float propBoundaryTop { get; private set; }

        public float propBoundaryWidth
        {
            get
            {
                return propBoundaryRight - propBoundaryLeft;
            }
        }

        public float propBoundaryHeight
        {
            get
            {
                return propBoundaryTop - propBoundaryBottom;
            }
        }

        /// <summary>
        /// Returns the offset to the origin but leaves scale and rotation alone.
        /// </summary>
        public void ResetPosition()
        {
            offsetX = 0f;
            offsetY = 0f;
            UpdateScreenCoordinates();
        }

        /// <summary>
        /// Restores the default aspect for the shape. A custom grid shrinks its shorter side, so
        /// CustomWidth 10 and CustomHeight 20 give ScaleX 0.5 and ScaleY 1. Arch and Fan get half
        /// height, and any name containing "Tree" gets half width. With no shape it returns before
        /// recomputing screen coordinates.
        /// </summary>
        public void ResetSize()
        {
            ScaleX = 1f;
            ScaleY = 1f;
            if (String.IsNullOrEmpty(Shape))
            {
                return;
            }
            if (ShapeType == PropShapeType.Custom)
            {
                if (CustomWidth < CustomHeight)
                {
                    ScaleX = ((float)CustomWidth) / ((float)CustomHeight);
                }
                else if (CustomHeight < CustomWidth)
                {
                    ScaleY = ((float)CustomHeight) / ((float)CustomWidth);
                }
            }
            else
            {
                if ((Shape == "Arch") || (Shape == "Fan"))
                {
                    ScaleY = 0.5f;
                }
                else if (Shape.Contains("Tree"))
                {
                    ScaleX = 0.5f;
                }
            }
            UpdateScreenCoordinates();
        }

        /// <summary>
        /// Shared by both constructors. Shape is still unset then, so ResetSize only sets both
        /// scales to 1. The RGB offsets are set to 0, 1, 2 directly, without consulting the string
        /// type.
        /// </summary>
        private void ResetAll()
        {
            Radians = 0.0;
            offsetX = 0.0f;
            offsetY = 0.0f;
            offsetR = 0;
            offsetG = 1;
            offsetB = 2;

            ResetSize();
            PreviewBulbSize = PreviewBulbSizeDefault;
            EffectBulbSize = EffectBulbSizeDefault;
            BulbShape = PropBulbShapes.Round;
            CustomBulbColor = DefaultCustomBulbColor;
            Opacity = 255;

            MaxChannels = 512;
            CustomWidth = MaxEffectBulbSize;
            CustomHeight = MaxEffectBulbSize;

            m_PropList.Clear();
            m_PropList.Add(this);
        }

        /// <summary>
        /// ChannelGrid holds ';'-separated entries of at least three ','-separated fields, and the
        /// third field is the start circuit, 0 when empty. For LOR the first field is "Regular"
        /// (network 0) or ends in a character whose low four bits give the network, so a final '3'
        /// means 3; the second field is the unit in hex, so "1A" is 26. For DMX the second field is
        /// the network number and the unit is 0.
        /// </summary>
        private void PopulateStringStartList()
        {
            if (String.IsNullOrEmpty(ChannelGrid))
            {
                return;
            }
            string[] arChStarts = ChannelGrid.Split(new char[] { ';' });
            arStringStart = new ChannelStruct[arChStarts.Length];
            for (int i = 0; i < arChStarts.Length; ++i)
            {
                string[] arStart = arChStarts[i].Split(new char[] { ',' });
                arStringStart[i].devtype = DeviceType;
                arStringStart[i].circuit = String.IsNullOrEmpty(arStart[2]) ? (short)0 : Convert.ToInt16(arStart[2]);
                switch (DeviceType)
                {
                    case LORDeviceType.LOR:
                        arStringStart[i].netnum = arStart[0] == "Regular" ? 0 : arStart[0].ToCharArray((arStart[0].Length - 1), 1)[0] & 0xf;
                        arStringStart[i].unitnum = Convert.ToByte(arStart[1], 16);
                        break;
                    case LORDeviceType.DMX:
                        arStringStart[i].netnum = Convert.ToInt32(arStart[1]);
                        arStringStart[i].unitnum = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Lines shapes and Bulbs keep their geometry in line points, so rotation rotates those
        /// points and the scale and size methods leave these shapes alone.
        /// </summary>
        public bool IsFreeform
        {
            get
            {
                return Shape.StartsWith("Lines") || Shape == "Bulbs";
            }
        }

        public event EventHandler OnUpdate;
        protected virtual void OnPropUpdate(EventArgs e)
        {
            // Copies the delegate first so a handler that unsubscribes between the null check and
            // the call cannot leave a null delegate to invoke.
            EventHandler handler = OnUpdate;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public PropClass()
            : base(null)
        {
            ResetAll();
        }

        public PropClass(string newid)
            : base(newid)
        {
            ResetAll();
        }

        /// <summary>
        /// The channel grid must be parsed before a builder runs, because SetNodeChannels reads
        /// arStringStart as nodes are created. The number passed to InitVMatrix selects the
        /// geometry: 0 is a flat grid, 1 and -1 are canes bending opposite ways, 178 is a fan, 180
        /// wraps each column over the top to the far side, and 90, 179, 275 and 360 are cone sweeps
        /// of that many degrees. The update event fires only after the screen box is rebuilt.
        /// </summary>
        public override void Init()
        {
            LastInitTime = System.DateTime.UtcNow;
            m_NodeList.Clear();
            PopulateStringStartList();

            if (ShapeType == PropShapeType.Custom)
            {
                InitCustom();
            }
            else
            {
                switch (Shape)
                {
                    case "Arch":
                        InitArch();
                        break;
                    case "Candycane-Left":
                        InitVMatrix(1);
                        break;
                    case "Candycane-Right":
                        InitVMatrix(-1);
                        break;
                    case "Fan":
                        InitVMatrix(178);
                        break;
                    case "Firestick":
                        InitVLine();
                        break;
                    case "Lines-Closed Shape":
                        InitLines(PropLineType.Closed, Parm2);
                        break;
                    case "Lines-Connected":
                        InitLines(PropLineType.Connected, Parm2);
                        break;
                    case "Lines-Unconnected":
                        InitLines(PropLineType.Unconnected, Parm2);
                        break;
                    case "Bulbs":
                        InitLines(PropLineType.Points, Parm1);
                        break;
                    case "Matrix-Horizontal":
                        InitHMatrix();
                        break;
                    case "Matrix-Vertical":
                        InitVMatrix(0);
                        break;
                    case "Spokes":
                        InitWreath(true);
                        break;
                    case "Star":
                        InitStar();
                        break;
                    case "Tree 90":
                        InitVMatrix(90);
                        break;
                    case "Tree 180":
                        InitVMatrix(179);
                        break;
                    case "Tree 270":
                        InitVMatrix(275);
                        break;
                    case "Tree 360 wedges":
                        InitVMatrix(360);
                        break;
                    case "Tree 360 up&over":
                        InitVMatrix(180);
                        break;
                    case "Window Frame":
                        InitFrame();
                        break;
                    case "Wreath":
                        InitWreath(false);
                        break;
                    // Rewrites the prop in place: Parm1 strings of Parm2 nodes become one string
                    // of Parm1×Parm2 nodes with no folds, so 2 strings of 50 become
                    // Matrix-Horizontal with Parm1 1 and Parm2 100, and later Init calls take the
                    // matrix path directly.
                    case "Line-Horizontal":
                        Shape = "Matrix-Horizontal";
                        Parm2 = Parm1 * Parm2;
                        Parm1 = 1;
                        Parm3 = 0;
                        InitHMatrix();
                        break;
                    case "Line-Vertical":
                        Shape = "Matrix-Vertical";
                        Parm2 = Parm1 * Parm2;
                        Parm1 = 1;
                        Parm3 = 0;
                        InitVMatrix(0);
                        break;
                    default:
                        // By this point the node list has already been cleared, so a prop with an
                        // unknown shape is left without nodes.
                        throw new System.Exception("Invalid shape passed to PropClass.Init(): " + Shape);
                }
            }
            UpdateScreenCoordinates();
            OnPropUpdate(EventArgs.Empty);
        }

        public void AddOffset(float dx, float dy)
        {
            offsetX += dx;
            offsetY += dy;
            UpdateScreenCoordinates();
        }

        private void SetBufferSize(int NewWi, int NewHt)
        {
            BufferHt = NewHt;
            BufferWi = NewWi;
        }

        /// <summary>
        /// RGB strings get one node per pixel, with channels picked by its position n on the
        /// string, and the method returns 1 bulb per node. Other strings get one node per string
        /// and return NodesPerString, which the caller uses as the number of coordinates to append
        /// to each node. For 3 strings of 50, RGB yields 150 nodes and returns 1, while traditional
        /// yields 3 nodes and returns 50. Buffer positions start at 0,0 for the caller to set.
        /// </summary>
        private int CreateNodes(int NumStrings, int NodesPerString)
        {
            int ChannelsPerNode = this.ChannelsPerNode();
            if (StringType == PropStringType.RGB)
            {
                for (int s = 0; s < NumStrings; ++s)
                {
                    for (int n = 0; n < NodesPerString; ++n)
                    {
                        PropNodeClass node = new PropNodeClass(s, ChannelsPerNode, 0, 0);
                        SetNodeChannels(node, n);
                        m_NodeList.Add(node);
                    }
                }
                return 1;
            }
            else
            {
                for (int s = 0; s < NumStrings; ++s)
                {
                    PropNodeClass node = new PropNodeClass(s, ChannelsPerNode, 0, 0);
                    SetNodeChannels(node, 0);
                    m_NodeList.Add(node);
                }
                return NodesPerString;
            }
        }

        /// <summary>
        /// With no parsed grid every channel is a placeholder (type None, circuit 1). In
        /// EntryPerChannel style a string's channels are grid entries taken in sequence, string s
        /// using entries s×chPerNode onward, and nodeNum is ignored. Otherwise the node's channel
        /// count offsets from the string's start circuit and the result wraps by MaxChannels. For
        /// example, DMX network 1, start 511, nodeNum 0 and three channels give circuit 510, 511,
        /// 512 zero-based, that is (1,511), (1,512) and (2,1).
        /// </summary>
        private void SetNodeChannels(PropNodeClass node, int nodeNum)
        {
            int chPerNode = node.ChannelCount;
            if (arStringStart == null)
            {
                for (int ch = 0; ch < chPerNode; ++ch)
                {
                    node.SetChannel(ch, LORDeviceType.None, 0, 0, 1);
                }
                return;
            }
            if (StringStartStyle == StringStartStyles.EntryPerChannel)
            {
                int nodenum = chPerNode * node.StringNum;
                for (int ch = 0; ch < chPerNode; ++ch)
                {
                    node.SetChannel(ch, arStringStart[nodenum].devtype, arStringStart[nodenum].netnum, arStringStart[nodenum].unitnum, arStringStart[nodenum].circuit);
                    ++nodenum;
                }
                return;
            }
            LORDeviceType devtype = arStringStart[node.StringNum].devtype;
            int netnum = arStringStart[node.StringNum].netnum;
            byte unitnum = arStringStart[node.StringNum].unitnum;
            int ch1 = nodeNum * chPerNode;
            int circuit = arStringStart[node.StringNum].circuit + ch1;
            switch (devtype)
            {
                case LORDeviceType.LOR:
                    // Folds the start unit into one zero-based running channel number; division
                    // then gives the unit and the remainder the circuit, both back to one-based.
                    circuit += ((unitnum - 1) * MaxChannels) - 1;
                    for (int ch = 0; ch < chPerNode; ++ch)
                    {
                        node.SetChannel(ch, devtype, netnum, (byte)((circuit / MaxChannels) + 1), (circuit % MaxChannels) + 1);
                        ++circuit;
                    }
                    break;
                case LORDeviceType.DMX:
                    circuit += ((netnum - 1) * MaxChannels) - 1;
                    for (int ch = 0; ch < chPerNode; ++ch)
                    {
                        node.SetChannel(ch, devtype, (circuit / MaxChannels) + 1, 0, (circuit % MaxChannels) + 1);
                        ++circuit;
                    }
                    break;
            }
        }

        /// <summary>
        /// Traditional Blend strings need one channel per configured color, so an empty color list
        /// gives 0; other traditional strings need 1, and every remaining string type needs 3.
        /// </summary>
        public int ChannelsPerNode()
        {
            if (StringType == PropStringType.Traditional)
            {
                if (TraditionalType == PropTraditionalType.Blend)
                {
                    return TraditionalColorList.Count;
                }
                return 1;
            }
            return 3;
        }

        public int TotalChannels()
        {
            return ChannelsPerNode () * m_NodeList.Count;
        }

        /// <summary>
        /// Counts coordinates rather than nodes, so a traditional string of 50 bulbs counts 50 even
        /// though it is one node.
        /// </summary>
        public int TotalBulbs()
        {
            int Total = 0;
            foreach (PropNodeClass node in m_NodeList)
            {
                Total += node.ScreenCoords.Count;
            }
            return Total;
        }

        /// <summary>
        /// Maps a flat channel index to a node and a channel within it: with 3 channels per node,
        /// index 7 is node 2 channel 1. The node number is capped at the last node, and a zero
        /// channel count or a negative index returns an empty string.
        /// </summary>
        public String ChannelString(int index)
        {
            int nodesize = ChannelsPerNode();
            if (nodesize == 0 || index < 0)
            {
                return String.Empty;
            }
            int nodeNum = Math.Min(index / nodesize, m_NodeList.Count - 1);
            int chNum = index % nodesize;
            return SequenceClass.Channel2String(m_NodeList[nodeNum].Channels[chNum]);
        }

        /// <summary>
        /// A grid with exactly strings × channels-per-node entries is read as one entry per
        /// channel: 4 RGB strings with 12 entries choose EntryPerChannel, and 4 entries keep
        /// EntryPerString.
        /// </summary>
        private void SetStringStartStyle(int numStrings, int chPerNode)
        {
            StringStartStyle = StringStartStyles.EntryPerString;
            if (arStringStart == null)
            {
                return;
            }
            if ((numStrings * chPerNode) == arStringStart.Length)
            {
                StringStartStyle = StringStartStyles.EntryPerChannel;
            }
        }
        /// <summary>
        /// Parm1 strings of Parm2 nodes, each folded into Parm3+1 columns: Parm1 4, Parm2 100 and
        /// Parm3 1 give 8 columns of 50 nodes. Integer division drops leftover nodes. numTotalNodes
        /// counts columns, not nodes.
        /// </summary>
        private void InitVMatrix(int degrees)
        {
            if (Parm1 < 1)
            {
                return;
            }
            int numTotalNodes = Parm1 * (Parm3 + 1);
            int NodesPerString = Parm2 / (Parm3 + 1);
            int bufferHt = NodesPerString * (Parm3 + 1);
            int ChannelsPerNode = this.ChannelsPerNode();
            SetStringStartStyle(Parm1, ChannelsPerNode);
            // The sweep is centred on zero by starting at minus half of it and stepping once per
            // column. For the 180 and 360 sweeps the start moves half a step.
            double radians = (((double)degrees / 360.0) * 2.0 * Math.PI);
            double start_rads = -radians / 2.0;
            double radIncrement = (numTotalNodes < 2) ? radians : radians / (numTotalNodes - 1);
            if (degrees == 180 || degrees == 360)
            {
                start_rads += (radIncrement / 2.0);
            }

            // The cane path is a straight part of 0.75 followed by a half circle of radius 0.25,
            // so radians2 (about 1.535) is the path length. radIncr2 steps each column inward, and
            // dY, the bend radius left for a column, shrinks as it does.
            double InsideRadiusPcnt = 0.75;
            double OutsideRadiusPcnt = 1.0 - InsideRadiusPcnt;
            double radians2 = (Math.PI * OutsideRadiusPcnt) + InsideRadiusPcnt;
            double radIncr2 = radians2 / NodesPerString;
            // Only the suffix and prefix of StartLocation matter: ending in "Left" or "-CW" runs
            // columns left to right, and starting with "Top" starts the first column at the top.
            bool left2right = (StartLocation.EndsWith("Left") || StartLocation.EndsWith("-CW"));
            bool top2bottom = StartLocation.StartsWith("Top");
            if (StringType == PropStringType.RGB)
            {
                SetBufferSize(numTotalNodes, NodesPerString);
                for (int nodeNum = 0; nodeNum < numTotalNodes; ++nodeNum)
                {
                    // Columns alternate direction within a string. With top2bottom set, even folds
                    // run from the top down and odd folds from the bottom up.
                    int stringNum = nodeNum / (Parm3 + 1);
                    int AltStringNum = nodeNum % (Parm3 + 1);
                    int BufferX = left2right ? nodeNum : numTotalNodes - nodeNum - 1;
                    float node_x = ((BufferX + 0.5f) / (float)numTotalNodes);
                    // == binds tighter than ^, so this is left2right XOR (degrees == -1); when
                    // true the column index is reversed before stepping inward.
                    double dX = radIncr2 * (left2right ^ degrees == -1 ? (numTotalNodes - nodeNum - 1) : nodeNum);
                    double dY = OutsideRadiusPcnt - dX;
                    for (int n = 0; n < NodesPerString; ++n)
                    {
                        int BufferY = (top2bottom == ((AltStringNum % 2) == 0)) ? NodesPerString - n - 1 : n;
                        float node_y = ((BufferY + (float)0.5) / (float)NodesPerString);
                        PropNodeClass node = new PropNodeClass(stringNum, ChannelsPerNode, BufferX, BufferY);
                        // Passes the node's position along the whole physical string, fold by
                        // fold, so channels keep counting across folds.
                        SetNodeChannels(node, (AltStringNum * NodesPerString) + n);
                        m_NodeList.Add(node);
                        if (degrees == 0)
                        {
                            node.AppendScreenCoord(node_x - (float)0.5, node_y - (float)0.5);
                        }
                        else if (degrees == -1 || degrees == 1)
                        {
                            double y_pcnt = node_y * radians2;
                            radians = (y_pcnt - InsideRadiusPcnt) / OutsideRadiusPcnt;
                            double X3 = y_pcnt < InsideRadiusPcnt ? dY : Math.Cos(radians) * dY;
                            double Y3 = ((y_pcnt < InsideRadiusPcnt) ? y_pcnt : (Math.Sin(radians) * dY + InsideRadiusPcnt)) - 0.5;
                            node.AppendScreenCoord((float)X3 * degrees, (float)Y3);
                        }
                        else if (degrees == 178)
                        {
                            double radians3 = (Math.PI * (0.5 + BufferX) / numTotalNodes);
                            float newx = -node_y / 2 * (float)Math.Cos(radians3);
                            float newy = node_y * (float)Math.Sin(radians3) - (float)0.5;
                            node.AppendScreenCoord(newx, newy);
                        }
                        else
                        {
                            double node_radians = start_rads + BufferX * radIncrement;
                            node.AppendScreenCoord(((1.0F - node_y) * (float)Math.Sin(node_radians)) * 0.5F, node_y - 0.5F, (float)(Math.Cos(node_radians) / 3.0 + 0.666));
                            // The up-and-over tree also places each node π away, so a column shows
                            // on both sides of the cone.
                            if (degrees == 180)
                            {
                                node.AppendScreenCoord(((1.0F - node_y) * (float)Math.Sin(node_radians + Math.PI)) * 0.5F, node_y - 0.5F, (float)(Math.Cos(node_radians + Math.PI) / 3.0 + 0.666));
                            }
                        }
                    }
                }
            }
            else
            {
                // Non-RGB strings become one node per string. Its bulbs zigzag: X bounces between
                // 0 and NodesPerString-1, and Y, the column, advances at each bounce and is not
                // reset between strings. With 2 strings, one fold and 3 nodes per column, string 0
                // covers columns 0 and 1 and string 1 covers columns 2 and 3.
                SetBufferSize(Parm1, 1);
                int Y = 0;
                for (int s = 0; s < Parm1; ++s)
                {
                    int X = 0;
                    int dX = 1;
                    int BufferX = left2right ? s : Parm1 - s - 1;
                    PropNodeClass node = new PropNodeClass(s, ChannelsPerNode, BufferX, 0);
                    SetNodeChannels(node, 0);
                    m_NodeList.Add(node);
                    for (int n = 0; n < bufferHt; ++n)
                    {
                        float node_y = (X + 0.5F) / NodesPerString;
                        float bufferOffsetX = left2right ? Y : numTotalNodes - Y - 1;
                        if (degrees == 0)
                        {
                            node.AppendScreenCoord((bufferOffsetX + 0.5F) / numTotalNodes - 0.5F, node_y - 0.5F);
                        }
                        else if (degrees == -1 || degrees == 1)
                        {
                            double dX1 = radIncr2 * (left2right ^ degrees == -1 ? (numTotalNodes - Y - 1) : Y);
                            double dY = OutsideRadiusPcnt - dX1;
                            double y_pcnt = node_y * radians2;
                            radians = (y_pcnt - InsideRadiusPcnt) / OutsideRadiusPcnt;
                            double X3 = y_pcnt < InsideRadiusPcnt ? dY : Math.Cos(radians) * dY;
                            double Y3 = ((y_pcnt < InsideRadiusPcnt) ? y_pcnt : (Math.Sin(radians) * dY + InsideRadiusPcnt)) - 0.5;
                            node.AppendScreenCoord((float)X3 * degrees, (float)Y3);
                        }
                        else if (degrees == 178)
                        {
                            double radians3 = (Math.PI * (0.5 + bufferOffsetX) / numTotalNodes);
                            float newx = -node_y / 2 * (float)Math.Cos(radians3);
                            float newy = node_y * (float)Math.Sin(radians3) - (float)0.5;
                            node.AppendScreenCoord(newx, newy);
                        }
                        else
                        {
                            double node_radians = start_rads + bufferOffsetX * radIncrement;
                            node.AppendScreenCoord(((1.0F - node_y) * (float)Math.Sin(node_radians)) * 0.5F, node_y - 0.5F, (float)(Math.Cos(node_radians) / 3.0 + 0.666));
                            if (degrees == 180)
                            {
                                node.AppendScreenCoord(((1.0F - node_y) * (float)Math.Sin(node_radians + Math.PI)) * 0.5F, node_y - 0.5F, (float)(Math.Cos(node_radians + Math.PI) / 3.0 + 0.666));
                            }
                        }
                        X += dX;
                        if (X < 0 || X >= NodesPerString)
                        {
                            dX = -dX;
                            X += dX;
                            ++Y;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same parameters as the vertical matrix, turned sideways: bufferWi counts rows,
        /// Parm1×(Parm3+1), and becomes BufferHt, while NodesPerString becomes BufferWi.
        /// </summary>
        private void InitHMatrix()
        {
            if (Parm1 < 1)
            {
                return;
            }
            int bufferWi = Parm1 * (Parm3 + 1);
            int NodesPerString = Parm2 / (Parm3 + 1);
            int bufferHt = NodesPerString * (Parm3 + 1);
            int ChannelsPerNode = this.ChannelsPerNode();
            SetStringStartStyle(Parm1, ChannelsPerNode);
            bool left2right = StartLocation.EndsWith("Left");
            bool bottom2top = StartLocation.StartsWith("Bottom");
            if (StringType == PropStringType.RGB)
            {
                SetBufferSize(NodesPerString, bufferWi);
                for (int socketnum = 0; socketnum < bufferWi; ++socketnum)
                {
                    int stringNum = socketnum / (Parm3 + 1);
                    int AltStringNum = socketnum % (Parm3 + 1);
                    for (int n = 0; n < NodesPerString; ++n)
                    {
                        // Rows alternate direction: with a left start, even folds run left to
                        // right and odd folds right to left; bottom2top decides whether the first
                        // row is the lowest.
                        int BufferX = left2right != ((AltStringNum % 2) == 0) ? NodesPerString - n - 1 : n;
                        int BufferY = bottom2top ? socketnum : bufferWi - socketnum - 1;
                        PropNodeClass node = new PropNodeClass(stringNum, ChannelsPerNode, BufferX, BufferY);
                        SetNodeChannels(node, (AltStringNum * NodesPerString) + n);
                        m_NodeList.Add(node);
                        node.AppendScreenCoord((BufferX + 0.5f) / NodesPerString - 0.5F, (BufferY + 0.5f) / bufferWi - 0.5F);
                    }
                }
            }
            else
            {
                // Non-RGB strings become one node per string whose bulbs zigzag along the rows. Y
                // bounces across the row, V counts rows across all strings, and the local BufferX
                // actually holds the row index used for the vertical coordinate.
                SetBufferSize(1, Parm1);
                int V = 0;
                for (int s = 0; s < Parm1; ++s)
                {
                    int Y = 0;
                    int dY = 1;
                    int BufferY = bottom2top ? s : Parm1 - s - 1;
                    PropNodeClass node = new PropNodeClass(s, ChannelsPerNode, 0, BufferY);
                    SetNodeChannels(node, 0);
                    m_NodeList.Add(node);
                    for (int n = 0; n < bufferHt; ++n)
                    {
                        float BufferX = bottom2top ? V : bufferWi - V - 1;
                        node.AppendScreenCoord((Y + 0.5F) / NodesPerString - 0.5F, (BufferX + 0.5F) / bufferWi - 0.5F);
                        Y += dY;
                        if (Y < 0 || Y >= NodesPerString)
                        {
                            dY = -dY;
                            Y += dY;
                            ++V;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places every bulb of all strings on the centre line x = 0. bufnum runs through the
        /// Parm1×Parm2 positions bottom-up or top-down: one string of 5 from the bottom gives y =
        /// -0.5, -0.25, 0, 0.25, 0.5, and a single bulb sits at 0.
        /// </summary>
        private void InitVLine()
        {
            if (Parm1 < 1)
            {
                return;
            }
            SetStringStartStyle(Parm1, ChannelsPerNode());
            int retval = CreateNodes(Parm1, Parm2);
            int numnodes = m_NodeList.Count;
            SetBufferSize(1, numnodes);
            int nodefactor = Parm1 * Parm2;
            bool bottom2top = StartLocation.StartsWith("Bottom");
            int bufnum = bottom2top ? 0 : nodefactor - 1;
            int delta = bottom2top ? 1 : -1;
            for (int socketx = 0; socketx < numnodes; ++socketx)
            {
                m_NodeList[socketx].BufferY = bottom2top ? socketx : numnodes - socketx - 1;
                for (int n = 0; n < retval; ++n)
                {
                    float newy = (nodefactor == 1) ? 0f : ((float)bufnum / (float)(nodefactor - 1)) - (float)0.5;
                    m_NodeList[socketx].AppendScreenCoord(0, newy);
                    bufnum += delta;
                }
            }
        }

        /// <summary>
        /// For 3 segments, Connected needs 4 points (shared ends), Unconnected 6 (a pair per
        /// segment), and Closed and Points need 3.
        /// </summary>
        public static int LinePointsRequired(PropLineType lineType, int numSegments)
        {
            switch (lineType)
            {
                case PropLineType.Connected:
                    return numSegments + 1;
                case PropLineType.Unconnected:
                    return numSegments * 2;
                default:
                    return numSegments;
            }
        }

        public PointF GetLinePoint(int idx)
        {
            return m_LinePoints[idx];
        }

        public void AddLinePoint(float x, float y)
        {
            m_LinePoints.Add(new PointF(x, y));
        }

        public int LinePointCount
        {
            get
            {
                return m_LinePoints.Count;
            }
        }

        /// <summary>
        /// Writes one point element per line point. Both this and ReadXmlCollections use the
        /// current culture's number format, so values round-trip only under the same culture.
        /// </summary>
        public override void WriteXmlCollections(XmlWriter writer)
        {
            foreach (PointF linePoint in m_LinePoints)
            {
                writer.WriteStartElement("point");
                writer.WriteAttributeString("x", linePoint.X.ToString());
                writer.WriteAttributeString("y", linePoint.Y.ToString());
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads consecutive elements at the current level, adding each point element to the
        /// existing points without clearing them; other element names are stepped over.
        /// </summary>
        public override void ReadXmlCollections(XmlReader reader)
        {
            while (reader.IsStartElement())
            {
                string tagName = reader.Name;
                switch (tagName)
                {
                    case "point":
                        AddLinePoint(Convert.ToSingle(reader.GetAttribute("x")), Convert.ToSingle(reader.GetAttribute("y")));
                        break;
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Vertices of the freeform shape in model space, before offset; for Bulbs each point is
        /// itself a bulb. m_LineType records the last type given to InitLines, and UpdateLineCoords
        /// switches on it.
        /// </summary>
        private List<PointF> m_LinePoints = new List<PointF>();
        private PropLineType m_LineType;

        /// <summary>
        /// One string of nodesPerString bulbs. Scale and rotation reset because the line points
        /// carry the geometry themselves. Extra points are trimmed and missing ones are placed on a
        /// circle of radius 0.5 starting at the top and going clockwise, so 4 new points land at
        /// (0,0.5), (0.5,0), (0,-0.5) and (-0.5,0).
        /// </summary>
        private void InitLines(PropLineType lineType, int nodesPerString)
        {
            int numStrings = 1;
            if (Parm2 < 1)
            {
                return;
            }
            m_LineType = lineType;
            ScaleX = 1.0F;
            ScaleY = 1.0F;
            Radians = 0.0;
            SetStringStartStyle(numStrings, ChannelsPerNode());
            CreateNodes(numStrings, nodesPerString);
            if ((StartLocation == "Top") || (StartLocation == "Bottom"))
            {
                SetBufferSize(1, m_NodeList.Count);
            }
            else
            {
                SetBufferSize(m_NodeList.Count, 1);
            }
            int numLinePoints = LinePointsRequired(lineType, Parm1);
            if (m_LinePoints.Count > numLinePoints)
            {
                m_LinePoints.RemoveRange(numLinePoints, m_LinePoints.Count - numLinePoints);
            }
            double theta = (2.0 * Math.PI) / numLinePoints;
            double model_radius = 0.5;
            for (int p = m_LinePoints.Count; p < numLinePoints; ++p)
            {
                double angle = theta * p;
                float lx = (float)(model_radius * Math.Sin(angle));
                float ly = (float)(model_radius * Math.Cos(angle));
                m_LinePoints.Add(new PointF(lx, ly));
            }
            // A single node (a non-RGB string) gets every bulb as one of its coordinates;
            // otherwise each RGB node gets one. These start at 0,0 as slots that UpdateLineCoords
            // fills, which is why they must exist before it runs.
            if (m_NodeList.Count == 1)
            {
                for (int n = 0; n < nodesPerString; ++n)
                {
                    m_NodeList[0].AppendScreenCoord(0, 0);
                }
                UpdateLineCoords();
                return;
            }
            int numSockets = m_NodeList.Count;
            // Sets each node's cell along the single row or column; "CCW" and "Right" number from
            // the far end, and any other start, including "Left", numbers from the near end.
            switch (StartLocation)
            {
                case "Top":
                    for (int socket = 0; socket < numSockets; ++socket)
                    {
                        m_NodeList[socket].BufferY = numSockets - socket - 1;
                    }
                    break;
                case "Bottom":
                    for (int socket = 0; socket < numSockets; ++socket)
                    {
                        m_NodeList[socket].BufferY = socket;
                    }
                    break;
                case "CCW":
                case "Right":
                    for (int socket = 0; socket < numSockets; ++socket)
                    {
                        m_NodeList[socket].BufferX = numSockets - socket - 1;
                    }
                    break;
                default:
                    for (int socket = 0; socket < numSockets; ++socket)
                    {
                        m_NodeList[socket].BufferX = socket;
                    }
                    break;
            }
            for (int socket = 0; socket < numSockets; ++socket)
            {
                m_NodeList[socket].AppendScreenCoord(0, 0);
            }
            UpdateLineCoords();
        }

        private static double GetDistance(PointF point1, PointF point2)
        {
            double deltaX = point2.X - point1.X;
            double deltaY = point2.Y - point1.Y;
            return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        }

        /// <summary>
        /// Drops bulbs along p1 to p2 at every spacing step, starting spacingRemainder into the
        /// segment, and carries the leftover into the next segment so spacing stays even across
        /// corners. A segment of length 1.0 with spacing 0.4 gets bulbs at 0, 0.4 and 0.8 and
        /// passes on 0.2. bulbIndex addresses coordinates of the single node, or whole nodes, in
        /// order.
        /// </summary>
        private void DrawLine(PointF p1, PointF p2, double spacing, ref double spacingRemainder, ref int bulbIndex)
        {
            double distance = GetDistance(p1, p2);
            double pos = spacingRemainder;
            while (pos < distance)
            {
                double pcnt = pos / distance;
                double X = p1.X + ((p2.X - p1.X) * pcnt);
                double Y = p1.Y + ((p2.Y - p1.Y) * pcnt);
                if (m_NodeList.Count == 1)
                {
                    m_NodeList[0].ScreenCoords[bulbIndex].UpdateBase(X, Y);
                }
                else
                {
                    m_NodeList[bulbIndex].ScreenCoords[0].UpdateBase(X, Y);
                }
                ++bulbIndex;
                pos += spacing;
            }
            spacingRemainder = pos - distance;
        }

        /// <summary>
        /// An idx at or beyond the point count is ignored; a valid move re-spreads all bulbs.
        /// </summary>
        public void MoveLinePoint(int idx, float dx, float dy)
        {
            if (idx < m_LinePoints.Count)
            {
                float newx = m_LinePoints[idx].X + dx;
                float newy = m_LinePoints[idx].Y + dy;
                m_LinePoints[idx] = new PointF(newx, newy);
                UpdateLineCoords();
            }
        }

        public void UpdateLinePoint(int idx, PointF pt)
        {
            if (idx < m_LinePoints.Count)
            {
                m_LinePoints[idx] = pt;
                UpdateLineCoords();
            }
        }

        /// <summary>
        /// Rotates by the difference from the current Radians, so calling again with the same angle
        /// changes nothing. The centre arrives in screen space and is shifted back by the offset
        /// into point space; a quarter-turn moves a point one unit right of the centre to one unit
        /// above it.
        /// </summary>
        private void RotateLineCoords(double centerX, double centerY, double newRadians)
        {
            double deltaRadians = newRadians - Radians;
            Radians = newRadians;
            centerX -= offsetX;
            centerY -= offsetY;
            for (int ix = 0; ix < m_LinePoints.Count; ix++)
            {
                double tx = m_LinePoints[ix].X - centerX;
                double ty = m_LinePoints[ix].Y - centerY;
                double rx = (tx * Math.Cos(deltaRadians)) - (ty * Math.Sin(deltaRadians));
                double ry = (ty * Math.Cos(deltaRadians)) + (tx * Math.Sin(deltaRadians));
                m_LinePoints[ix] = new PointF()
                {
                    X = (float)(rx + centerX),
                    Y = (float)(ry + centerY)
                };
            }
            UpdateLineCoords();
        }

        /// <summary>
        /// First totals the drawable length: Closed adds the edge back to the first point, and
        /// Unconnected counts only pairs 0-1, 2-3 and so on through the extra increment. Points
        /// needs no length.
        /// </summary>
        private void UpdateLineCoords()
        {
            int ix;
            int last = m_LinePoints.Count - 1;
            double totalLength = 0.0;
            switch (m_LineType)
            {
                case PropLineType.Closed:
                    for (ix = 0; ix < last; ix++)
                    {
                        totalLength += GetDistance(m_LinePoints[ix], m_LinePoints[ix + 1]);
                    }
                    totalLength += GetDistance(m_LinePoints[last], m_LinePoints[0]);
                    break;
                case PropLineType.Connected:
                    for (ix = 0; ix < last; ix++)
                    {
                        totalLength += GetDistance(m_LinePoints[ix], m_LinePoints[ix + 1]);
                    }
                    break;
                case PropLineType.Unconnected:
                    for (ix = 0; ix < last; ++ix)
                    {
                        totalLength += GetDistance(m_LinePoints[ix], m_LinePoints[ix + 1]);
                        ++ix;
                    }
                    break;
            }
            double spacing;
            // Parm2 of 1 or less makes spacing longer than the line, so only the bulb at the start
            // is placed. Closed loops divide by Parm2 and stretch a little so no bulb lands back
            // on the start. Open lines divide by Parm2-1 and shrink a little so the last bulb
            // stays inside the final segment: a total of 2.0 with 5 bulbs spaces them 0.499995
            // apart, the last at 1.99998.
            if (Parm2 <= 1)
            {
                spacing = totalLength + 1;
            }
            else if (m_LineType == PropLineType.Closed)
            {
                spacing = totalLength / (Parm2) * 1.000001;
            }
            else
            {
                spacing = totalLength / (Parm2 - 1) * 0.99999;
            }
            double spacingRemainder = 0;
            int bulbIndex = 0;
            switch (m_LineType)
            {
                case PropLineType.Closed:
                    for (ix = 0; ix < last; ix++)
                    {
                        DrawLine(m_LinePoints[ix], m_LinePoints[ix + 1], spacing, ref spacingRemainder, ref bulbIndex);
                    }
                    DrawLine(m_LinePoints[last], m_LinePoints[0], spacing, ref spacingRemainder, ref bulbIndex);
                    break;
                case PropLineType.Connected:
                    for (ix = 0; ix < last; ix++)
                    {
                        DrawLine(m_LinePoints[ix], m_LinePoints[ix + 1], spacing, ref spacingRemainder, ref bulbIndex);
                    }
                    break;
                case PropLineType.Unconnected:
                    for (ix = 0; ix < last; ++ix)
                    {
                        DrawLine(m_LinePoints[ix], m_LinePoints[ix + 1], spacing, ref spacingRemainder, ref bulbIndex);
                        ++ix;
                    }
                    break;
                // Each line point goes to the next coordinate in node order, so the point count
                // must be at least the coordinate count.
                case PropLineType.Points:
                    ix = 0;
                    for (int strg = 0; strg < m_NodeList.Count; ++strg)
                    {
                        for (int n = 0; n < m_NodeList[strg].ScreenCoords.Count; ++n)
                        {
                            m_NodeList[strg].ScreenCoords[n].UpdateBase(m_LinePoints[ix]);
                            ++ix;
                        }
                    }
                    break;
            }
            UpdateScreenCoordinates();
        }

        /// <summary>
        /// Spreads all Parm1×Parm2 bulbs over a half ellipse: a fraction a1 from 0 to 1 becomes the
        /// angle π×a1, putting the first bulb at (-0.5,-0.5), the middle at (0,0.5) and the last at
        /// (0.5,-0.5). A "Right" start walks bufnum backward.
        /// </summary>
        private void InitArch()
        {
            int nodefactor = Parm1 * Parm2;
            if (nodefactor < 1)
            {
                return;
            }
            SetStringStartStyle(Parm1, ChannelsPerNode());
            int retval = CreateNodes(Parm1, Parm2);
            int numnodes = m_NodeList.Count;
            SetBufferSize(numnodes, 1);
            bool left2right = StartLocation != "Right";
            int bufnum = left2right ? 0 : nodefactor - 1;
            int delta = left2right ? 1 : -1;
            for (int socketx = 0; socketx < numnodes; ++socketx)
            {
                m_NodeList[socketx].BufferX = left2right ? socketx : numnodes - socketx - 1;
                for (int n = 0; n < retval; ++n)
                {
                    float a1 = (nodefactor == 1) ? 0f : ((float)bufnum / (float)(nodefactor - 1));
                    double rad1 = Math.PI * a1;
                    float x = (float)(-0.5 * Math.Cos(rad1));
                    float y = (float)Math.Sin(rad1) - 0.5F;
                    m_NodeList[socketx].AppendScreenCoord(x, y);
                    bufnum += delta;
                }
            }
        }

        /// <summary>
        /// Spokes use Parm1 spokes of Parm2 nodes. A wreath uses Parm1 strings, each holding
        /// Parm2/Parm3 rings of Parm3 nodes: Parm1 2, Parm2 60 and Parm3 3 give 20 spokes per
        /// string and 40 in all.
        /// </summary>
        private void InitWreath(bool isSpoke)
        {
            int numSockets, spokesPerSocket, nodesPerSpoke;
            if (isSpoke)
            {
                numSockets = Parm1;
                spokesPerSocket = 1;
                nodesPerSpoke = Parm2;
            }
            else
            {
                nodesPerSpoke = Parm3;
                spokesPerSocket = nodesPerSpoke < 1 ? 0 : Parm2 / nodesPerSpoke;
                numSockets = Parm1 * spokesPerSocket;
            }
            if (Parm1 < 1 || nodesPerSpoke < 1)
            {
                return;
            }
            double radius;
            int wreathRadii = nodesPerSpoke * spokesPerSocket;
            int ChannelsPerNode = this.ChannelsPerNode();
            double start_rads = 0.0;
            // Angles are measured with x = sin and y = cos, so 0 is the top and increasing angles
            // turn clockwise; the prefix picks top 0, right π/2, bottom π or left 3π/2.
            if (StartLocation.StartsWith("Right"))
            {
                start_rads = Math.PI / 2.0;
            }
            if (StartLocation.StartsWith("Bottom"))
            {
                start_rads = Math.PI;
            }
            if (StartLocation.StartsWith("Left"))
            {
                start_rads = Math.PI * 1.5;
            }
            SetStringStartStyle(Parm1, ChannelsPerNode);
            bool cw = StartLocation.EndsWith("-CW");
            bool outside = StartLocation.Contains("-Outside-");
            if (StringType == PropStringType.RGB)
            {
                SetBufferSize(numSockets, nodesPerSpoke);
                for (int socket = 0; socket < numSockets; socket++)
                {
                    int stringNum = socket / spokesPerSocket;
                    int tmpIndex = socket % spokesPerSocket;
                    for (int spoke = 0; spoke < nodesPerSpoke; spoke++)
                    {
                        // Nodes zigzag in and out along successive spokes; "-Outside-" in
                        // StartLocation makes even spokes start at the outer end.
                        int BufferY = outside == ((tmpIndex % 2) == 0) ? nodesPerSpoke - spoke - 1 : spoke;
                        if (isSpoke)
                        {
                            // Spokes spread nodes from near the centre to the rim: 4 nodes sit at
                            // radius 0.125, 0.25, 0.375 and 0.5. Wreath nodes stay in a narrow
                            // band 0.02 apart ending at 0.5, so 3 nodes sit at 0.46, 0.48 and 0.5.
                            radius = (double)0.5 * (BufferY + 1) / nodesPerSpoke;
                        }
                        else
                        {
                            radius = 0.5 - 0.02 * (nodesPerSpoke - BufferY - 1);
                        }
                        double angle = (start_rads + ((Math.PI * 2.0) * (cw ? socket : numSockets - socket)) / numSockets);
                        PropNodeClass node = new PropNodeClass(stringNum, ChannelsPerNode, cw ? socket : numSockets - socket - 1, BufferY);
                        SetNodeChannels(node, (tmpIndex * nodesPerSpoke) + spoke);
                        m_NodeList.Add(node);
                        float newx = (float)(radius * Math.Sin(angle));
                        float newy = (float)(radius * Math.Cos(angle));
                        node.AppendScreenCoord(newx, newy);
                    }
                }
            }
            else
            {
                // Non-RGB strings become one node per string, walking wreathRadii bulbs.
                // lastBufferY counts spokes across every string and is not reset, so each string
                // continues around the ring where the previous one stopped.
                SetBufferSize(Parm1, 1);
                int lastBufferY = 0;
                for (int socket = 0; socket < Parm1; ++socket)
                {
                    int BufferY = 0;
                    int BufferX = cw ? socket : Parm1 - socket - 1;
                    PropNodeClass node = new PropNodeClass(socket, ChannelsPerNode, BufferX, 0);
                    SetNodeChannels(node, 0);
                    m_NodeList.Add(node);
                    int dir = 1;
                    for (int spoke = 0; spoke < wreathRadii; ++spoke)
                    {
                        double bufferOffsetY = cw ? lastBufferY : numSockets - lastBufferY - 1;
                        double angle = start_rads + ((Math.PI * 2.0) * bufferOffsetY) / numSockets;
                        if (isSpoke)
                        {
                            radius = (double)0.5 * (BufferY + 1) / nodesPerSpoke;
                        }
                        else
                        {
                            radius = 0.5 - 0.02 * (BufferY);
                        }
                        float newx1 = (float)(radius * Math.Sin(angle));
                        float newy1 = (float)(radius * Math.Cos(angle));
                        node.AppendScreenCoord(newx1, newy1);
                        BufferY += dir;
                        if (BufferY < 0 || BufferY >= nodesPerSpoke)
                        {
                            dir = -dir;
                            BufferY += dir;
                            ++lastBufferY;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a star of Parm3 points, raising Parm3 to at least 2 on the prop itself. Its
        /// 2×Parm3 vertices alternate between radius 0.5 and 0.5/2.618034 (about 0.191), and each
        /// bulb sits at an even fraction of the outline, interpolated between its two neighbouring
        /// vertices.
        /// </summary>
        private void InitStar()
        {
            if (Parm1 < 1)
            {
                return;
            }
            if (Parm3 < 2)
            {
                Parm3 = 2;
            }
            SetStringStartStyle(Parm1, ChannelsPerNode());
            int retval = CreateNodes(Parm1, Parm2);
            int nodefactor = Parm1 * Parm2;
            int numnodes = m_NodeList.Count;
            SetBufferSize(numnodes, 1);
            int points = Parm3 * 2;
            double pointFraction = 1.0 / points;
            double hi_radius = 0.5, low_radius = hi_radius / (double)2.618034;

            // Fraction 0 is the top vertex and 0.5 the bottom; "CCW" negates the step and numbers
            // the buffer cells from the far end.
            double percent = (StartLocation.StartsWith("Bottom")) ? 0.5 : 0;
            double increment = (double)1 / nodefactor;
            int delta = 1;
            if (StartLocation.EndsWith("CCW"))
            {
                increment = -increment;
                delta = -1;
            }
            int num = (delta < 0) ? numnodes - 1 : 0;
            for (int socket = 0; socket < numnodes; ++socket)
            {
                m_NodeList[socket].BufferX = num;
                m_NodeList[socket].BufferY = 0;
                num += delta;
                for (int n = 0; n < retval; n++)
                {
                    // With 5 points there are 10 vertices 0.1 apart; a fraction of 0.25 gives
                    // point1 2 (outer, at 72 degrees), point2 3 (inner, at 108 degrees) and factor
                    // 0.5, halfway between them.
                    int point1 = (int)(points * percent) % points;
                    int point2 = (point1 + 1) % points;
                    double node1 = (double)point1 / (double)points;
                    double node2 = (double)point2 / (double)points;
                    double factor = (percent - node1) / pointFraction;
                    double cur_hi_radius = (point1 % 2 == 0) ? hi_radius : low_radius;
                    double x1 = cur_hi_radius * Math.Sin(node1 * 2 * Math.PI);
                    double y1 = cur_hi_radius * Math.Cos(node1 * 2 * Math.PI);
                    double cur_hi_radius2 = (point2 % 2 == 0) ? hi_radius : low_radius;
                    double x2 = cur_hi_radius2 * Math.Sin(node2 * 2 * Math.PI);
                    double y2 = cur_hi_radius2 * Math.Cos(node2 * 2 * Math.PI);
                    double x = (x2 - x1) * factor + x1;
                    double y = (y2 - y1) * factor + y1;
                    m_NodeList[socket].AppendScreenCoord((float)x, (float)y);
                    // Keeps the fraction in [0,1) after each step in either direction.
                    percent += increment;
                    if (percent >= 1)
                    {
                        --percent;
                    }
                    if (percent < 0)
                    {
                        ++percent;
                    }
                }
            }
        }

        /// <summary>
        /// Walks one string around the border of a grid max(Parm1, Parm3)+2 wide and Parm2 high,
        /// with Parm1+2×Parm2+Parm3 bulbs. direction indexes dx and dy (0 steps +y, 1 +x, 2 -y, 3
        /// -x), and every step is multiplied by op, which is -1 when StartLocation ends in "CCW".
        /// Some corners shift the starting column by the difference between Parm1 and Parm3.
        /// </summary>
        private void InitFrame()
        {
            SetStringStartStyle(1, ChannelsPerNode());
            int bufnumi, bufnumj;
            int retval = CreateNodes(1, Parm1 + 2 * Parm2 + Parm3);
            int numnodes = m_NodeList.Count;
            int bufferWidth = Math.Max(Parm1, Parm3) + 2;
            SetBufferSize(numnodes, 1);
            bool left2right = StartLocation.Contains("Left");
            bool bottom2top = StartLocation.StartsWith("Bottom");
            bool CW = StartLocation.EndsWith("CCW");
            int[] dx = { 0, 1, 0, -1 };
            int[] dy = { 1, 0, -1, 0 };
            bufnumi = left2right ? 0 : bufferWidth - 1;
            bufnumj = bottom2top ? 0 : Parm2 - 1;
            int op = CW ? -1 : 1;
            int add = CW ? 3 : 1;
            int direction = 0;
            switch (StartLocation)
            {
                // From "Bottom Left-CW" the walk starts at 0,0 heading up the left side; when the
                // next cell would leave the grid it turns by add, to 1 (right along the top), then
                // 2 (down), and so on.
                case "Bottom Left-CW":
                case "Top Left-CCW":
                    direction = 0;
                    break;
                case "Top Right-CW":
                case "Bottom Right-CCW":
                    direction = 2;
                    break;
                case "Top Left-CW":
                    direction = 1;
                    bufnumi += (Parm3 - Parm1);
                    break;
                case "Top Right-CCW":
                    direction = 1;
                    bufnumi += (Parm1 - Parm3);
                    break;
                case "Bottom Right-CW":
                    direction = 3;
                    bufnumi += (Parm3 - Parm1);
                    break;
                case "Bottom Left-CCW":
                    direction = 3;
                    bufnumi += (Parm1 - Parm3);
                    break;
            }
            int num = (op < 0) ? numnodes - 1 : 0;
            for (int socket = 0; socket < numnodes; ++socket)
            {
                m_NodeList[socket].BufferX = num;
                m_NodeList[socket].BufferY = 0;
                num += op;
                for (int n = 0; n < retval; ++n)
                {
                    m_NodeList[socket].AppendScreenCoord((bufnumi + 0.5F) / bufferWidth - 0.5F, (bufnumj + 0.5F) / Parm2 - 0.5F);
                    int i = bufnumi + (dx[direction] * op);
                    int j = bufnumj + (dy[direction] * op);
                    if (i < 0 || i >= bufferWidth || j < 0 || j >= Parm2)
                    {
                        direction = (direction + add) % 4;
                        i = bufnumi + (dx[direction] * op);
                        j = bufnumj + (dy[direction] * op);
                    }
                    bufnumi = i;
                    bufnumj = j;
                }
            }
        }

        /// <summary>
        /// CustomGrid rows are ';'-separated with the first row drawn at the top, and cells are
        /// ','-separated. Empty, "0" and non-numeric cells are skipped. For RGB a cell holds
        /// string×1000 plus node number, both made zero-based: 2005 is string 2, node 4. For other
        /// types the value is the string number. Repeated values share one node and add a
        /// coordinate each, and the node's buffer cell comes from its first occurrence.
        /// </summary>
        private void InitCustom()
        {
            if (String.IsNullOrEmpty(CustomGrid))
            {
                return;
            }
            string[] rows = CustomGrid.Split(new char[] { ';' });
            int cy = rows.Length;
            int cx = 1;
            int ChannelsPerNode = this.ChannelsPerNode();
            int ch, IX, IY;
            int minstrgnum = Int32.MaxValue;
            if (StringType == PropStringType.Traditional)
            {
                StringStartStyle = StringStartStyles.EntryPerChannel;
            }
            Dictionary<int, PropNodeClass> nodedict = new Dictionary<int, PropNodeClass>();
            for (int y = 0; y < rows.Length; y++)
            {
                string[] row = rows[y].Split(new char[] { ',' });
                if (row.Length > cx)
                {
                    cx = row.Length;
                }
                for (int x = 0; x < row.Length; x++)
                {
                    string nodeinfo = row[x];
                    if (String.IsNullOrEmpty(nodeinfo) || nodeinfo == "0")
                    {
                        continue;
                    }
                    if (!Int32.TryParse(nodeinfo, out IX))
                    {
                        continue;
                    }
                    if (StringType == PropStringType.RGB)
                    {
                        IY = (IX / 1000) + 1;
                        ch = IX % 1000;
                    }
                    else
                    {
                        IY = IX;
                        ch = 1;
                    }
                    if (IY > 0)
                    {
                        --IY;
                    }
                    if (ch > 0)
                    {
                        --ch;
                    }
                    PropNodeClass node;
                    int y1 = cy - y - 1;
                    if (!nodedict.TryGetValue(IX, out node))
                    {
                        if (IX < minstrgnum)
                        {
                            m_FirstNodeIdx = m_NodeList.Count;
                            minstrgnum = IX;
                        }
                        node = new PropNodeClass(IY, ChannelsPerNode, x, y1);
                        SetNodeChannels(node, ch);
                        m_NodeList.Add(node);
                        nodedict.Add(IX, node);
                    }
                    node.AppendScreenCoord((x + 0.5f) / cx - 0.5F, (y1 + 0.5f) / cy - 0.5F);
                }
            }
            SetBufferSize(cx, cy);
        }

        /// <summary>
        /// Takes a one-based node number and describes its first channel only, such as
        /// "&lt;br&gt;u0Ac5": the unit in two hex digits for LOR, or the network number otherwise.
        /// </summary>
        private string ChannelInfo(int displayedNodeNum)
        {
            int i = displayedNodeNum - 1;
            string retval = "";
            if (m_NodeList[i].ChannelCount > 0)
            {
                if (DeviceType == LORDeviceType.LOR)
                {
                    retval = "<br>u" + m_NodeList[i].Channels[0].unitnum.ToString("X2") + "c" + m_NodeList[i].Channels[0].circuit.ToString();
                }
                else
                {
                    retval = "<br>u" + m_NodeList[i].Channels[0].netnum.ToString() + "c" + m_NodeList[i].Channels[0].circuit.ToString();
                }
            }
            return retval;
        }

        /// <summary>
        /// Each node's one-based number is written into a BufferWi×BufferHt array at its buffer
        /// cell, 0 meaning empty, so a later node in the same cell replaces an earlier one. Rows
        /// are emitted from the highest Y down so the table matches the on-screen layout, and
        /// string numbers alternate between two cell colors.
        /// </summary>
        public string ChannelLayoutHtml()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("<html><head><style type='text/css'>body, td, p { font: 8pt arial; }</style></head>");
            sb.AppendLine("<body><table border=0>");
            sb.AppendLine("<tr><td>Name:</td><td>" + Name + "</td></tr>");
            sb.AppendLine("<tr><td>Shape:</td><td>" + Shape + "</td></tr>");
            string stype = StringType.ToString();
            if (StringType == PropStringType.RGB)
            {
                stype = stype + " (" + RgbOrder.ToString().Replace("_", " ") + ")";
            }
            if (StringType == PropStringType.Traditional)
            {
                stype = stype + " (" + TraditionalType.ToString().Replace("_", " ") + " - " + TraditionalColors + ")";
            }
            sb.AppendLine("<tr><td>String Type:</td><td>" + stype + "</td></tr>");
            sb.AppendLine("<tr><td>Start Location:</td><td>" + StartLocation + "</td></tr>");
            sb.AppendLine("<tr><td>Network:</td><td>" + DeviceType + "</td></tr>");
            sb.AppendFormat("<tr><td>Total nodes:</td><td>{0}</td></tr>", m_NodeList.Count);
            sb.AppendFormat("<tr><td>Dimensions:</td><td>{0} (w) x {1} (h)</td></tr>", BufferWi, BufferHt);
            sb.AppendLine("</table><p>Node numbers starting with 1 followed by string number:</p><table border=1>");
            if (BufferWi > 0 && BufferHt > 0)
            {
                int[,] xy = new int[BufferWi, BufferHt];
                for (int n = 0; n < m_NodeList.Count; ++n)
                {
                    if (m_NodeList[n] != null)
                    {
                        xy[m_NodeList[n].BufferX, m_NodeList[n].BufferY] = n + 1;
                    }
                }
                for (int Y = BufferHt - 1; Y >= 0; --Y)
                {
                    sb.AppendLine("<tr>");
                    for (int X = 0; X < BufferWi; ++X)
                    {
                        int NodeNum = xy[X, Y];
                        if (NodeNum == 0)
                        {
                            sb.AppendLine("<td></td>");
                        }
                        else
                        {
                            int strg = m_NodeList[NodeNum - 1].StringNum + 1;
                            string color = (strg % 2 == 1) ? "#ADD8E6" : "#90EE90";
                            sb.AppendFormat("<td bgcolor='" + color + "'>n{0}s{1}{2}</td>", NodeNum, strg, ChannelInfo(NodeNum));
                        }
                    }
                    sb.AppendLine("</tr>");
                }
            }
            else
            {
                sb.AppendLine("<tr><td>Error - invalid width or height</td></tr>");
            }
            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// With no nodes the box defaults to -1..1 on both axes. Otherwise left and bottom start at
        /// float.MaxValue and right and top at float.MinValue, and each node, after recomputing its own coordinates from
        /// this prop's offset, scale and rotation, widens the box through Min and Max.
        /// </summary>
        private void UpdateScreenCoordinates()
        {
            if (m_NodeList.Count == 0)
            {
                propBoundaryLeft = -1f;
                propBoundaryRight = 1f;
                propBoundaryBottom = -1f;
                propBoundaryTop = 1f;
                return;
            }
            propBoundaryLeft = float.MaxValue;
            propBoundaryRight = float.MinValue;
            propBoundaryBottom = float.MaxValue;
            propBoundaryTop = float.MinValue;
            foreach (PropNodeClass node in m_NodeList)
            {
                node.UpdateScreenCoordinates(this);
                propBoundaryLeft = Math.Min(propBoundaryLeft, node.nodeBoundaryLeft);
                propBoundaryRight = Math.Max(propBoundaryRight, node.nodeBoundaryRight);
                propBoundaryBottom = Math.Min(propBoundaryBottom, node.nodeBoundaryBottom);
                propBoundaryTop = Math.Max(propBoundaryTop, node.nodeBoundaryTop);
            }
        }

        public void RotateTo(double newRadians)
        {
            // Rotates about the centre of the current bounding box.
            RotateTo((propBoundaryLeft + propBoundaryRight) / 2.0,
                   (propBoundaryBottom + propBoundaryTop) / 2.0, newRadians);
        }

        /// <summary>
        /// Freeform shapes bake the rotation into their line points; other shapes just store the
        /// angle and let the nodes apply it.
        /// </summary>
        public void RotateTo(double centerX, double centerY, double newRadians)
        {
            if (IsFreeform)
            {
                RotateLineCoords(centerX, centerY, newRadians);
                return;
            }
            Radians = newRadians;
            UpdateScreenCoordinates();
        }

        public void RotateDelta(double deltaRadians)
        {
            RotateTo(Radians + deltaRadians);
        }

        /// <summary>
        /// Freeform shapes are sized by their line points, so this and the other size methods
        /// return without changing them.
        /// </summary>
        public void ScaleTo(float newScaleX, float newScaleY)
        {
            if (IsFreeform)
            {
                return;
            }
            ScaleX = newScaleX;
            ScaleY = newScaleY;
            UpdateScreenCoordinates();
        }

        /// <summary>
        /// Turns a screen-space drag into a proportional scale change, scale × (1 + delta/size):
        /// with ScaleX 1, width 0.5 and delta 0.1, ScaleX becomes 1.2. A zero-width or zero-height
        /// side is left unscaled.
        /// </summary>
        public void ChangeScale(float deltaScaleX, float deltaScaleY)
        {
            if (IsFreeform)
            {
                return;
            }
            if (propBoundaryWidth > 0)
            {
                ScaleX += deltaScaleX * ScaleX / (float)Math.Max(.0001, propBoundaryWidth);
            }
            if (propBoundaryHeight > 0)
            {
                ScaleY += deltaScaleY * ScaleY / (float)Math.Max(.0001, propBoundaryHeight);
            }
            UpdateScreenCoordinates();
        }

        /// <summary>
        /// Takes a scale factor rather than a measured width, and stores it in ScaleX through the
        /// clamping setter.
        /// </summary>
        public void SetWidth(float newWidth)
        {
            if (IsFreeform)
            {
                return;
            }
            ScaleX = newWidth;
            UpdateScreenCoordinates();
        }

        public void SetHeight(float newHeight)
        {
            if (IsFreeform)
            {
                return;
            }
            ScaleY = newHeight;
            UpdateScreenCoordinates();
        }

        public void MoveX(float deltaX)
        {
            offsetX += deltaX;
            UpdateScreenCoordinates();
        }

        public void MoveToX(float newX)
        {
            offsetX = newX;
            UpdateScreenCoordinates();
        }

        public void MoveY(float deltaY)
        {
            offsetY += deltaY;
            UpdateScreenCoordinates();
        }

        public void MoveToY(float newY)
        {
            offsetY = newY;
            UpdateScreenCoordinates();
        }

        /// <summary>
        /// Pads any side narrower than 0.06 evenly to 0.06, so a thin line or single bulb can still
        /// be hit; a width of 0.02 grows by 0.02 on each side. The "UpperLeftY" name holds the
        /// bottom edge, since larger y is higher here.
        /// </summary>
        public bool InsideBoundingBox(float x, float y)
        {
            float vUpperLeftX = propBoundaryLeft;
            float vLowerRightX = propBoundaryRight;
            float vUpperLeftY = propBoundaryBottom;
            float vLowerRightY = propBoundaryTop;
            float newWidth = 0.06F - (vLowerRightX - vUpperLeftX);
            if (newWidth > 0)
            {
                vUpperLeftX -= newWidth / 2;
                vLowerRightX += newWidth / 2;
            }
            float newHeight = (float)0.06 - (vLowerRightY - vUpperLeftY);
            if (newHeight > 0)
            {
                vUpperLeftY -= newHeight / 2;
                vLowerRightY += newHeight / 2;
            }
            return vUpperLeftX <= x && x <= vLowerRightX && vUpperLeftY <= y && y <= vLowerRightY;
        }

        public float CenterX
        {
            get
            {
                return (propBoundaryLeft + propBoundaryRight) / 2f;
            }
        }

        public float CenterY
        {
            get
            {
                return (propBoundaryTop + propBoundaryBottom) / 2f;
            }
        }

        /// <summary>
        /// Orders props by Name using culture-sensitive string comparison.
        /// </summary>
        public int CompareTo(PropClass other)
        {
            return Name.CompareTo(other.Name);
        }

        string IPropOrGroup.id
        {
            get
            {
                return id;
            }
        }

        string IPropOrGroup.Name
        {
            get
            {
                return Name;
            }
        }

        /// <summary>
        /// Infers the start from the first and last line points along the dominant axis: a run from
        /// (0,0) to (0.3,-0.5) heads downward, so it starts at "Top". Fewer than two points default
        /// to "Left". These are the StartLocation values InitLines checks.
        /// </summary>
        public void SetLineStartCorner()
        {
            if (LinePointCount >= 2)
            {
                int ix = LinePointCount - 1;
                float deltaX = m_LinePoints[ix].X - m_LinePoints[0].X;
                float deltaY = m_LinePoints[ix].Y - m_LinePoints[0].Y;
                if (Math.Abs(deltaY) > Math.Abs(deltaX))
                {
                    StartLocation = (deltaY < 0) ? "Top" : "Bottom";
                    return;
                }
                StartLocation = (deltaX < 0) ? "Right" : "Left";
                return;
            }
            StartLocation = "Left";
        }

    }
}

/*
 * Reads an XML visualizer layout file and builds a new preview from it. It takes the background
 * size in twips, creates one group for each named item that has assigned objects, turns each draw
 * object into a prop chosen by its fixture type, and adds the finished preview to the shared
 * preview list. importWidth and importHeight are set at the start of LoadVisFile and read by
 * GetPointData, so the converters only give correct coordinates during that call. Each converter
 * starts from StartProp, sets the bulb look, loads points, builds the channel grid and calls Init
 * last; a null result drops the fixture. Problems come back as a message string, and an empty
 * string means success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LORDotNetShared;


namespace ZenteTro
{
    public class VisualizerImport
    {
        // Scaling factor to coordinates on the canvas
        private float importWidth;
        /// <summary>
        /// Set only by LoadVisFile before any point is converted; GetPointData divides by both of
        /// these.
        /// </summary>
        private float importHeight;

        /// <summary>
        /// Returns an error message, or an empty string after the preview has been added to
        /// SharedObjects.previews. A missing required attribute or a non-numeric value makes the
        /// load throw instead of returning a message.
        /// </summary>
        public string LoadVisFile(string filename, string previewName)
        {
            XDocument doc = XDocument.Load(filename);
            XElement background = doc.Root.Element("Background");
            if (background == null)
            {
                // Nothing has been built yet at this point, so an early return leaves the shared
                // previews unchanged.
                return "No background element";
            }

            // coordinates in the VIS file are in twips.
            // use these to scale back into -1..1 coordinates when we later import from twips
            importWidth = Convert.ToSingle(background.Attribute("EditorWidthTwips").Value);
            // Both sizes are required attributes; if either is zero or less, the draw-object step
            // is skipped later and the preview holds only groups.
            importHeight = Convert.ToSingle(background.Attribute("EditorHeightTwips").Value);

            XAttribute _picFile = background.Attribute("PicFileName");
            // The picture file is optional; when it is present, its name is resolved against the
            // picture-file folder through LORPath.
            string backgroundFile = (_picFile == null) ? string.Empty :
                LORPath.ResolveFilePath(_picFile.Value, enumLORPathID.PicFiles);

            // Get itemList
            List<XElement> items;
            // A file without an Items element still loads, with an empty item list and therefore
            // no groups.
            XElement itemNode = doc.Root.Element("Items");
            if (itemNode != null)
            {
                items = (from XElement node in itemNode.Elements("Item")
                         select node).ToList();
            }
            else
            {
                items = new List<XElement>();
            }

            PreviewClass preview = new PreviewClass();
            preview.Name = previewName;
            preview.BackgroundFile = backgroundFile;
            // PicIntensity is divided as an integer, so 100 gives a brightness of 20 and 7 gives
            // 1.
            preview.Brightness = Convert.ToInt32(background.Attribute("PicIntensity").Value) / 5;

            // claim preview item group
            Dictionary<int, PropGroup> groupsByID = new Dictionary<int,PropGroup>();
            foreach (XElement item in items)
            {
                int numObjects = item.Elements("AssignedObject").Count();
                string name = GetAttr(item, "Name", string.Empty);
                // An item is claimed only if it has a name, an ID above zero and at least one
                // AssignedObject child. A repeated ID makes Dictionary.Add throw.
                int id = Convert.ToInt32(GetAttr(item, "ID", "0"));
                if (!string.IsNullOrEmpty(name) && id > 0 && numObjects > 0)
                {
                    PropGroup newGroup = new PropGroup();
                    // CreateUniqueName is called before Add, so names stay unique within this
                    // preview's groups even when items share a name.
                    newGroup.Name = preview.propGroups.CreateUniqueName(name);
                    newGroup.Arrangement = PropGroupArrangement.Preview;
                    groupsByID.Add(id, newGroup);
                    preview.propGroups.Add(newGroup);
                }
            }

            // Get drawItems
            XElement drawNode = doc.Root.Element("DrawObjects");
            // Without positive twip sizes, GetPointData would divide by zero or flip the axes, so
            // no draw objects are converted.
            if (drawNode != null && importWidth > 0 && importHeight > 0)
            {
                List<XElement> drawItems = (from XElement node in drawNode.Elements("DrawObject")
                                            select node).ToList();
                foreach (XElement fixture in drawItems)
                {
                    GetAttr(fixture, "ID", string.Empty);

                    // The default is 0, and groups are only made for IDs above zero, so a fixture
                    // without AssignedItem joins no group.
                    int assignedItemID = Convert.ToInt32(GetAttr(fixture, "AssignedItem", "0"));

                    PropClass fixt = ImportFixture(fixture);
                    if (fixt != null)
                    {
                        // The prop name is made unique among this preview's props before it is
                        // added, and before it is put in any group.
                        fixt.Name = preview.props.CreateUniqueName(fixt.Name);
                        preview.props.Add(fixt);

                        // associate with a group?
                        PropGroup group = null;
                        if (groupsByID.TryGetValue(assignedItemID, out group))
                        {
                            group.AddProp(fixt);
                        }
                    }
                }
            }
            SharedObjects.previews.Add(preview);

            return string.Empty;
        }

        /// <summary>
        /// Returns the attribute's text, or the given default when the attribute is absent. It
        /// never returns null unless the default is null.
        /// </summary>
        private string GetAttr(XElement elem, string attrName, string defaultValue)
        {
            string result = defaultValue;
            XAttribute _attr = elem.Attribute(attrName);
            if (_attr != null)
            {
                result = _attr.Value;
            }
            return result;
        }

        /// <summary>
        /// Maps twips to canvas coordinates in the range -1 to 1, with Y flipped so that the top of
        /// the file becomes +1. With width 12000 and X 3000: 3000/12000 = 0.25, and 0.25*2-1 =
        /// -0.5. With height 9000 and Y 3000: 1-(0.333*2) ≈ 0.333. Type, X and Y are required
        /// attributes.
        /// </summary>
        private void GetPointData(XElement point, out int ptType, out int visX, out int visY, out float peX, out float peY)
        {
            ptType = Convert.ToInt32(point.Attribute("Type").Value);
            visX = Convert.ToInt32(point.Attribute("X").Value);
            visY = Convert.ToInt32(point.Attribute("Y").Value);
            peX = (float)(visX / this.importWidth) * 2.0f - 1.0f;
            peY = 1.0f - (float)(visY / this.importHeight) * 2.0f;
        }

//      ItemFixtureTypes 
//      0 = value not set
//      1 = StringType 	        (RGBStringType, RGBStringType_Dumb..) type in SETUP
//      2 = BulbType  	        Bulb in wiring directory (bulbrgb.gif, bulbsg.gif..) type in SETUP
//      3 = FloodType	        Flood in wiring directory (floodrgb.gif, fllodsg.gif..) type in SETUP
//      4 = CCRGBControllerType - type in SETUP LOR_CCR_RGBController (Unified Original Controller)
//      5 = DMX_RGBController - type in SETUP DMX_CommandOptions
        private PropClass ImportFixture(XElement fixture)
        {
            // A missing or zero Fixture_Type falls to the default case and drops the fixture.
            int fixtureType = Convert.ToInt32(GetAttr(fixture, "Fixture_Type", "0"));
            switch (fixtureType)
            {
                case 1:
                    return ConvertString(fixture);
                case 2:
                    return ConvertBulbOrFlood(fixture, true);
                case 3:
                    return ConvertBulbOrFlood(fixture, false);
                case 4:
                    return ConvertCCR(fixture);
                case 5:
                    return ConvertDMX(fixture);
                default:
                    // Unknown - can't deal with this since there's no channel mapping
                    return null;
            }
        }

        /// <summary>
        /// Builds a pixel prop with one bulb for each DrawPoint and three consecutive channels for
        /// each bulb, in one DMX universe. It needs at least one point, a positive BulbSize and a
        /// DMX child element.
        /// </summary>
        private PropClass ConvertDMX(XElement fixture)
        {
            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            XElement[] points = fixture.Descendants("DrawPoint").ToArray();
            XElement dmxInfo = fixture.Element("DMX");
            if (points.Length == 0 || bulbSize <= 0 || dmxInfo == null)
            {
                return null;
            }

            // Dunno bulb type, so default to simple circle
            PropClass fixt = StartProp(fixture);
            if (fixt == null)
            {
                return null;
            }
            fixt.SequenceMethod = PropSequenceMethod.PixelEditor;
            fixt.StringType = PropStringType.RGB;
            fixt.BulbShape = PropBulbShapes.Circle2;
            // Both bulb sizes get the same value, capped at 100; a BulbSize of 150 becomes 100.
            fixt.PreviewBulbSize = fixt.EffectBulbSize = Math.Min(100, bulbSize); // Restrict these due to the way the Visualizer handles huge pixels

            // Must run before the channel range is computed, because endChannel uses the
            // LinePointCount that LoadBulbs sets.
            LoadBulbs(fixt, points);
            string udmxName = GetAttr(dmxInfo, "Universe", "1");
            int firstPixelNumber = Convert.ToInt32(GetAttr(dmxInfo, "Physical_Pixel_Number", "1"));

            int startChannel = Pixel2Channel(firstPixelNumber);
            // Pixel 4 starts at channel 10; with 50 bulbs, the end is 10 + 150 - 1 = 159.
            int endChannel = startChannel + fixt.LinePointCount * 3 - 1;

            fixt.IndividualChannels = true;
            fixt.SeparateIds = false;
            fixt.MaxChannels = 512;
            fixt.DeviceType = LORDeviceType.DMX;
            fixt.ChannelGrid = string.Format("Regular,{0},{1},{2},", udmxName, startChannel, endChannel);
            // Init runs only after every property, including ChannelGrid, has been set.
            fixt.Init();

            return fixt;
        }
        /// <summary>
        /// Same construction as ConvertDMX, except that the channel range is addressed on a LOR
        /// network and unit taken from the CCR child element.
        /// </summary>
        private PropClass ConvertCCR(XElement fixture)
        {
            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            XElement[] points = fixture.Descendants("DrawPoint").ToArray();
            XElement ccr = fixture.Element("CCR");
            if (points.Length == 0 || bulbSize <= 0 || ccr == null)
            {
                return null;
            }

            // Dunno bulb type, so default to simple circle
            PropClass fixt = StartProp(fixture);
            if (fixt == null)
            {
                return null;
            }
            fixt.SequenceMethod = PropSequenceMethod.PixelEditor;
            fixt.StringType = PropStringType.RGB;
            fixt.BulbShape = PropBulbShapes.Circle2;
            fixt.PreviewBulbSize = fixt.EffectBulbSize = Math.Min(100, bulbSize); // Restrict these due to the way the Visualizer handles huge pixels

            LoadBulbs(fixt, points);
            int networkId = Convert.ToInt32(GetAttr(ccr, "Network", "0"));
            int unitNumber = Convert.ToInt32(GetAttr(ccr, "Base_Unit", "1"));
            int firstPixelNumber = Convert.ToInt32(GetAttr(ccr, "Physical_Pixel_Number", "1"));

            // Physical_Pixel_Number defaults to 1, so the range then starts at channel 1.
            int lineStartChannel = Pixel2Channel(firstPixelNumber);
            int endChannel = lineStartChannel + fixt.LinePointCount * 3 - 1;

            fixt.IndividualChannels = true;
            fixt.SeparateIds = false;
            fixt.MaxChannels = 512;
            fixt.DeviceType = LORDeviceType.LOR;
            // Format is network name, unit as two hex digits, first channel, last channel, with a trailing comma.
            fixt.ChannelGrid = string.Format("{0},{1},{2},{3},", Network2LorName(networkId), unitNumber.ToString("X2"), lineStartChannel, endChannel);
            fixt.Init();

            return fixt;

        }
        /// <summary>
        /// Builds a traditional prop with one bulb per DrawPoint. useOpacity is true for bulbs
        /// (fixture type 2) and false for floods (fixture type 3). Channel_Type 1 gives
        /// Traditional; any larger value gives DumbRGB.
        /// </summary>
        private PropClass ConvertBulbOrFlood(XElement fixture, bool useOpacity)
        {
            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            int channelType = Convert.ToInt32(GetAttr(fixture, "Channel_Type", "0"));
            XElement[] points = fixture.Descendants("DrawPoint").ToArray();
            if (points.Length == 0 || channelType <= 0 || bulbSize <= 0)
            {
                return null;
            }

            // Ignore multiple bulb types per prop - because THV doesn't
            int numChannelTypePoints = points.Count(pt => pt.Attribute("Type").Value == "16");
            if (numChannelTypePoints == 0)
            {
                return null;
            }

            PropClass fixt = StartProp(fixture);
            if (fixt == null)
            {
                return null;
            }
            fixt.SequenceMethod = PropSequenceMethod.Traditional;
            fixt.StringType = (channelType == 1) ? PropStringType.Traditional : PropStringType.DumbRGB;

            if (useOpacity)
            {
                int maxOpacity = Convert.ToInt32(GetAttr(fixture, "Max_Opacity", "100"));
                // Max_Opacity is a percentage scaled to a byte: 60 gives 255*60/100 = 153, and the
                // default of 100 gives 255.
                fixt.Opacity = (byte)((255 * maxOpacity) / 100);
                fixt.BulbShape = PropBulbShapes.Satellite;
                // restrict due to large size implications with new THV algorithm.
                fixt.PreviewBulbSize = fixt.EffectBulbSize = Math.Min(100, bulbSize * 2);

            }
            else
            {
                int bulbShape = Convert.ToInt32(GetAttr(fixture, "BulbShape", "0"));
                // File shape values from 2 upward map onto PropBulbShapes shifted down by two, so
                // 5 becomes enum value 3; values of 0 and 1 fall back to Circle2.
                fixt.BulbShape = (bulbShape >= 2) ? (PropBulbShapes)(bulbShape - 2) : PropBulbShapes.Circle2;
                fixt.PreviewBulbSize = fixt.EffectBulbSize = Math.Min(100, bulbSize); // restrict due to large size implications with new THV algorithm.
            }

            LoadBulbs(fixt, points);
            // Channels are converted after StringType has been set, because ConvertChannels reads
            // it to limit DumbRGB props to one grid entry.
            ConvertChannels(fixt, fixture);
            fixt.Init();

            return fixt;
        }

        /// <summary>
        /// Builds a line prop from a string fixture. It needs at least one Type "6" point and one
        /// Type "2" point. The length of the drawn segments, in twips, is used to estimate how many
        /// bulbs the string has.
        /// </summary>
        private PropClass ConvertString(XElement fixture)
        {
            // Both start at 0, so a Type "2" point that comes first is measured, and in
            // unconnected mode joined, from the twip origin and the canvas centre.
            int prevPtX = 0;
            int prevPtY = 0;
            float prevXVal = 0.0f;
            float prevYVal = 0.0f;
            
            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            int bulbShape = Convert.ToInt32(GetAttr(fixture, "BulbShape", "0"));
            int bulbSpacing = Convert.ToInt32(GetAttr(fixture, "BulbSpacing", "0"));
            int channelType = Convert.ToInt32(GetAttr(fixture, "Channel_Type", "0"));
            XElement[] points = fixture.Descendants("DrawPoint").ToArray();
            if (points.Length == 0 || channelType <= 0 || bulbSize <= 0)
            {
                return null;
            }

            int numTraditionalLineTypes = points.Count(pt => pt.Attribute("Type").Value == "6");
            int numChannelTypePoints = points.Count(pt => pt.Attribute("Type").Value == "2");
            if (numTraditionalLineTypes == 0 || numChannelTypePoints == 0)
            {
                return null;
            }

            PropClass fixt = StartProp(fixture);
            if (fixt == null)
            {
                return null;
            }
            fixt.SequenceMethod = PropSequenceMethod.Traditional;
            fixt.StringType = (channelType == 1) ? PropStringType.Traditional : PropStringType.DumbRGB;
            fixt.BulbShape = (bulbShape >= 2) ? (PropBulbShapes)(bulbShape - 2) : PropBulbShapes.Circle2;
            // String bulbs are doubled before the cap, so a size of 40 gives 80 and a size of 60
            // gives 100.
            fixt.PreviewBulbSize = fixt.EffectBulbSize = Math.Min(100, bulbSize * 2); // restrict due to large size implications with new THV algorithm.

            double lineLength = 0.0;
            // Exactly one Type "6" point selects one connected polyline; two or more select
            // separate segments.
            if (numTraditionalLineTypes == 1)
            {
                fixt.Shape = "Lines-Connected";
                foreach (XElement point in points)
                {
                    int ptType, visX, visY;
                    float peX, peY;
                    GetPointData(point, out ptType, out visX, out visY, out peX, out peY);

                    // Every point becomes a vertex in connected mode, but length is only added at
                    // Type "2" points, measured from the point just before, of any type.
                    fixt.AddLinePoint(peX, peY);
                    if (ptType == 2)
                    {
                        long deltaX = visX - prevPtX;
                        long deltaY = visY - prevPtY;
                        // The deltas are long, so squaring large twip differences does not
                        // overflow int before Math.Sqrt.
                        double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                        lineLength += length;
                    }
                    prevPtX = visX;
                    prevPtY = visY;
                }
                // Parm1 is the number of segments: for example, points of Type 6, 2, 2 give 3
                // vertices and Parm1 = 2.
                fixt.Parm1 = fixt.LinePointCount - 1;
            }
            else
            {
                fixt.Shape = "Lines-Unconnected";
                foreach (XElement point in points)
                {
                    int ptType, visX, visY;
                    float peX, peY;
                    GetPointData(point, out ptType, out visX, out visY, out peX, out peY);

                    // Only paint when point type is traditional line
                    if (ptType == 2)
                    {
                        // Each Type "2" point adds a two-point segment from the previous point, of
                        // any type, to itself. LinePointCount therefore grows by 2 per segment.
                        fixt.AddLinePoint(prevXVal, prevYVal);
                        fixt.AddLinePoint(peX, peY);

                        long deltaX = visX - prevPtX;
                        long deltaY = visY - prevPtY;
                        double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                        lineLength += length;
                    }
                    prevPtX = visX;
                    prevPtY = visY;

                    prevXVal = peX;
                    prevYVal = peY;
                }
                // Parm1 is the number of segment pairs, so 3 Type "2" points give 6 line points
                // and Parm1 = 3.
                fixt.Parm1 = fixt.LinePointCount / 2;
            }
            // Guessed at arbitrary magic number - no clue how length is converted into VIS guesstimated bulb count
            // due to centering of strings vs absolute channel counting
            // Bulb count ~ (lineLength / 15.00317624 + spacing) / (bulb size * 1.927105298 + spacing)
            int numBulbs = (int)((lineLength / 15.00317624 + bulbSpacing) / (bulbSize * 1.927105298 + bulbSpacing));
            fixt.Parm2 = numBulbs;
            ConvertChannels(fixt, fixture);
            fixt.Init();

            return fixt;

        }

        // Default property settings without color or bulb parameters
        private PropClass StartProp(XElement fixture)
        {
            // reject unnamed props
            string name = GetAttr(fixture, "Name", string.Empty);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            
            PropClass prop = new PropClass();
            prop.Name = name;
            prop.Comment = GetAttr(fixture, "Comment", string.Empty);
            prop.ShapeType = PropShapeType.Predefined;
            prop.StartLocation = "n/a";

            return prop;
        }

        /// <summary>
        /// Converts a 1-based pixel number to its first 1-based channel, three channels per pixel:
        /// pixel 1 gives 1, and pixel 4 gives 10.
        /// </summary>
        private int Pixel2Channel(int pixel)
        {
            return (pixel - 1) * 3 + 1;
        }

        /// <summary>
        /// Replaces the prop's shape with individual bulbs and adds every DrawPoint in document
        /// order, whatever its Type. Parm1 is the bulb count and Parm2 is set to 1.
        /// </summary>
        private void LoadBulbs(PropClass peProp, XElement[] points)
        {
            peProp.Shape = "Bulbs";
            foreach (XElement point in points)
            {
                int ptType, x, y;
                float pex, pey;
                GetPointData(point, out ptType, out x, out y, out pex, out pey);
                peProp.AddLinePoint(pex, pey);
            }
            peProp.Parm1 = peProp.LinePointCount;
            peProp.Parm2 = 1;
        }

        /// <summary>
        /// Walks the Channel descendants in document order. It fills one grid entry per channel
        /// once a LOR or DMX device is known, and one color name per channel visited. It must run
        /// after StringType is set. It writes TraditionalColors joined by commas and ChannelGrid
        /// joined by semicolons.
        /// </summary>
        private void ConvertChannels(PropClass peProp, XElement fixture)
        {
            IEnumerable<XElement> channels = fixture.Descendants("Channel");

            peProp.IndividualChannels = true;
            peProp.SeparateIds = false;
            peProp.MaxChannels = 512;
            peProp.DeviceType = LORDeviceType.None;
            List<string> channelGrid = new List<string>();
            List<string> colorList = new List<string>();

            foreach (XElement channel in channels)
            {
                // Dumb RGB strings only needs one channel
                if (peProp.StringType == PropStringType.DumbRGB && channelGrid.Count > 0)
                {
                    break;
                }

                int deviceType = Convert.ToInt32(GetAttr(channel, "DeviceType", "0"));
                int network = Convert.ToInt32(GetAttr(channel, "Network", "0"));
                int controller = Convert.ToInt32(GetAttr(channel, "Controller", "1"));
                int channelNum = Convert.ToInt32(GetAttr(channel, "Channel", "1"));
                System.Drawing.Color color = ColorUtils.FromLorColor(Convert.ToInt32(GetAttr(channel, "Color", "16777215")));
                Convert.ToInt32(GetAttr(channel, "Sub_Type", "0"));
                Convert.ToInt32(GetAttr(channel, "Sub_Parm", "0"));

                // ignore physicalPath - it's just documentation
                // ignore subType and subParam since they are not officially supported either

                // Identify controller types as they come in
                if (peProp.DeviceType == LORDeviceType.None)
                {
                    // The first channel whose DeviceType is LOR or DMX fixes the device type for
                    // the whole prop. Earlier channels, and channels of any other type, add no
                    // grid entry.
                    switch ((LORDeviceType)deviceType)
                    {
                        case LORDeviceType.LOR:
                            peProp.DeviceType = LORDeviceType.LOR;
                            break;
                        case LORDeviceType.DMX:
                            peProp.DeviceType = LORDeviceType.DMX;
                            break;
                    }
                }

                // Set channel grid based on controller type
                switch (peProp.DeviceType)
                {
                    case LORDeviceType.LOR:
                        // Network 0, controller 10 and channel 5 give "Regular,0A,5,5,": a
                        // one-channel range on a unit written as two hex digits.
                        channelGrid.Add(string.Format("{0},{1},{2},{3},", Network2LorName(network), controller.ToString("X2"), channelNum, channelNum));
                        break;
                    case LORDeviceType.DMX:
                        // For DMX the channel's Network number is used as the universe, giving for
                        // example "Regular,2,5,5,".
                        channelGrid.Add(string.Format("Regular,{0},{1},{2},", network, channelNum, channelNum));
                        break;
                    default:
                        break;
                }

                // -- Super quick color processing: assume colors are either traditional or custom
                if (color.R >= 128 && color.G < 40 && color.B < 40)
                {
                    colorList.Add("Red");
                }
                else if (color.R < 40 && color.G >= 128 && color.B < 40)
                {
                    colorList.Add("Green");
                }
                else if (color.R < 40 && color.G < 40 && color.B >= 128)
                {
                    colorList.Add("Blue");
                }
                else if (color.R > 250 && color.G > 250 && color.B > 250)
                {
                    colorList.Add("White");
                }
                else if (color.R > 250 && color.G > 250 && color.B < 50)
                {
                    colorList.Add("Yellow");
                }
                else if (color.R > 100 && color.R < 160 && color.G < 60 && color.B > 100 && color.B < 160)
                {
                    colorList.Add("Purple");
                }
                else if (color.R > 250 && color.G > 130 && color.G < 180 && color.B < 50)
                {
                    colorList.Add("Orange");
                }
                else if (!colorList.Contains("Custom"))
                {
                    colorList.Add("Custom");
                    peProp.CustomBulbColor = color;
                }
                else if (color.R > 100 && color.G < 10 && color.B < 10)
                {
                    colorList.Add("Red");
                }
                else if (color.R < 10 && color.G > 100 && color.B < 10)
                {
                    colorList.Add("Green");
                }
                else if (color.R < 10 && color.G < 10 && color.B > 100)
                {
                    colorList.Add("Blue");
                }
                else if (color.R > 100 && color.G > 100 && color.B < 10)
                {
                    colorList.Add("Yellow");
                }
                else
                {
                    colorList.Add("White");
                }
            }

            peProp.TraditionalColors = string.Join(",", colorList.ToArray());
            peProp.ChannelGrid = string.Join(";", channelGrid.ToArray());
        }

        /// <summary>
        /// Network 0 is "Regular"; any other value is added to the letter 'A', so network 2 gives
        /// 'A'+2 = 'C' and the name "Aux C".
        /// </summary>
        private string Network2LorName(int network)
        {
            if (network == 0)
            {
                return "Regular";
            }
            else
            {
                return "Aux " + (char)('A' + network);
            }
        }
    }
}

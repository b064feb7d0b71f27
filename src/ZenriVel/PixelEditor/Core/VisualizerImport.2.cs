/*
 * Reads a visualizer XML file into a PreviewClass. LoadVisFile first sets the import width and
 * height, either from the Background element or from the largest DrawPoint X and Y.
 * LoadPropsAndFixtures then turns each DrawObject into a PropClass and each qualifying Item into a
 * PropGroup. The two size fields are state shared across calls: GetPointData divides by them to
 * map visualizer coordinates into PixelEditor space, so they must be set before any fixture is
 * converted. ImportFixture chooses a converter by Fixture_Type. Each converter starts its prop
 * with StartProp, loads points, and fills channel data either from a CCR or DMX child element or
 * from Channel descendants through ConvertChannels. A fixture that lacks a name, points, a
 * positive bulb size or a supported layout yields null and is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Xml.Linq;
using ZenriVel.DotNetShared;


namespace ZenriVel.PixelEditor.Core
{
    public class VisualizerImport
    {
        /// <summary>
        /// Set by LoadVisFile and read by GetPointData and the fixture loop. If either is not
        /// positive, no fixture is loaded.
        /// </summary>
        private float importWidth = 0;
        private float importHeight = 0;

        /// <summary>
        /// Returns an empty string on success. If the size cannot be found, it returns a message
        /// and adds nothing to the preview. A required attribute such as X, Y or PicIntensity that
        /// is missing makes .Value throw.
        /// </summary>
        public string LoadVisFile(string filename, PreviewClass preview)
        {
            XDocument xdoc = XDocument.Load(filename);
            XElement xBackground = xdoc.Root.Element("Background");

            if (xBackground == null)
            {
                // No background element.  Do our best to figure it out.
                // Figure it out by looking at all DrawPoint elements.
                var drawPoints = xdoc.Root.Descendants("DrawPoint");
                if (drawPoints.Count() == 0)
                {
                    return "Unable to determine width and height";
                }

                // Starting at -1 lets a point at 0 still count. The increments below turn the
                // largest coordinate into a size, so max X 799 gives width 800 and that point maps
                // just under 1 in GetPointData.
                importWidth = -1;
                importHeight = -1;
                foreach (var pt in drawPoints)
                {
                    importWidth  = Math.Max(importWidth,  Convert.ToSingle(pt.Attribute("X").Value));
                    importHeight = Math.Max(importHeight, Convert.ToSingle(pt.Attribute("Y").Value));
                }
                importWidth++;
                importHeight++;
            }
            else
            {
                // Background element holds the editor size.
                importWidth = Convert.ToSingle(xBackground.Attribute("EditorWidthTwips").Value);
                importHeight = Convert.ToSingle(xBackground.Attribute("EditorHeightTwips").Value);

                // load background
                var attrBgName = xBackground.Attribute("PicFileName");
                // If PicFileName is absent, the preview gets an empty background path and nothing
                // is resolved.
                string bgFile = (attrBgName == null) ? string.Empty : LORPath.ResolveFilePath(attrBgName.Value,LORPath.enumLORPathID.PreviewBackground);
                preview.BackgroundFile = bgFile;
                // This is integer division: PicIntensity 100 gives brightness 20, and 3 gives 0.
                preview.Brightness = Convert.ToInt32(xBackground.Attribute("PicIntensity").Value) / 5;
            }

            // Runs only after both size fields are set, because fixture conversion reads them.
            LoadPropsAndFixtures(xdoc, preview);

            return string.Empty;
        }

        private void LoadPropsAndFixtures(XDocument xdoc, PreviewClass preview)
        {
            // First, load all props.
            List<XElement> props;
            // Without an Items element no groups are made, but fixtures still load.
            XElement xItems = xdoc.Root.Element("Items");
            if (xItems != null)
            {
                props = (from node in xItems.Elements("Item")
                                                  select node).ToList();
            }
            else
            {
                props = new List<XElement>();
            }

            Dictionary<int, PropGroup> visGroups = new Dictionary<int, PropGroup>();
            foreach (var prop in props)
            {
                int numItems = prop.Elements("AssignedObject").Count();
                string name = GetAttr(prop, "Name", string.Empty);
                int id = Convert.ToInt32(GetAttr(prop, "ID", "0"));
                // An Item becomes a group only if it has a name, a positive ID and at least one
                // AssignedObject child. A repeated ID makes Dictionary.Add throw.
                if (!String.IsNullOrEmpty(name) && id > 0 && numItems > 0)
                {
                    // Create a PE group from this vis prop.
                    // Add each fixture that match the ID 'item assigned' value.
                    PropGroup newGroup = new PropGroup();
                    newGroup.Name = name;
                    newGroup.Arrangement = PropGroupArrangement.Preview;

                    // We could add the props now, but wait until we've added all the 
                    // fixtures into this preview.
                    visGroups.Add(id, newGroup);
                }
            }

            // Next, load all fixtures.
            XElement xFixtures = xdoc.Root.Element("DrawObjects");
            // Skips every fixture when either size is not positive, because GetPointData divides
            // by both.
            if (xFixtures != null && importWidth > 0 && importHeight > 0)
            {
                List<XElement> fixtures = (from node in xFixtures.Elements("DrawObject")
                                                       select node).ToList();
                foreach (var fixture in fixtures)
                {
                    // AssignedItem defaults to 0. The id > 0 check means no group has key 0, so
                    // such fixtures stay ungrouped.
                    int assignedProp = Convert.ToInt32(GetAttr(fixture, "AssignedItem", "0"));
                    PropClass peProp = ImportFixture(fixture);
                    if (peProp != null)
                    {
                        // The name is made unique before the prop joins the preview and any group,
                        // so both hold the renamed object.
                        peProp.Name = preview.props.CreateUniqueName(peProp.Name);
                        preview.props.Add(peProp);

                        // if this fixture is part of one of our visGroups, add it to that group.
                        PropGroup peGroup;
                        if (visGroups.TryGetValue(assignedProp, out peGroup))
                        {
                            peGroup.AddProp(peProp);
                        }
                    }
                }
            }

            // Now load the PropGroups, but only if they have at least 1 prop.
            foreach (var peGroup in visGroups.Values)
            {
                // A group drops out here when none of its fixtures converted.
                if (peGroup.PropCount > 0)
                {
                    peGroup.Name = preview.propGroups.CreateUniqueName(peGroup.Name);
                    preview.propGroups.Add(peGroup);
                }
            }
        }

        /// <summary>
        /// Returns the default only when the attribute is absent. An empty value is returned as is,
        /// and Convert.ToInt32 on it throws.
        /// </summary>
        private string GetAttr(XElement elem, string attrName, string defaultValue)
        {
            string result = defaultValue;
            XAttribute attr = elem.Attribute(attrName);

            if (attr != null)
            {
                result = attr.Value;
            }

            return result;
        }

        // Load point data (and convert to PE coord system)
        private void GetPointData(XElement point, out int ptType, out int visX, out int visY, out float peX, out float peY)
        {
            ptType = Convert.ToInt32(point.Attribute("Type").Value);
            visX = Convert.ToInt32(point.Attribute("X").Value);
            visY = Convert.ToInt32(point.Attribute("Y").Value);
            // Width 800 maps X 0 to -1, X 400 to 0 and X 799 to about 0.9975. Y is inverted, so
            // visualizer Y 0 becomes 1.
            peX =  (float) visX / importWidth * 2 - 1;
            peY = 1 - (float) visY / importHeight * 2;
        }

        private PropClass ImportFixture(XElement fixture)
        {
            // Type 2 passes useOpacity true and type 3 passes false. Any other value returns null,
            // so the caller skips the fixture.
            int fixtureType = Convert.ToInt32(GetAttr(fixture, "Fixture_Type", "0"));
            switch (fixtureType)
            {
                case 1: return ConvertString(fixture);
                case 2: return ConvertBulbOrFlood(fixture, true); // bulb
                case 3: return ConvertBulbOrFlood(fixture, false); // flood
                case 4: return ConvertCCR(fixture);
                case 5: return ConvertDMX(fixture);
            }
            // Unknown fixture type
            return null;
        }

        /// <summary>
        /// Builds an RGB pixel prop with one bulb per point, whose channels form one contiguous
        /// block in a single universe, three channels per point.
        /// </summary>
        private PropClass ConvertDMX(XElement fixture)
        {
            const int maxChannels = 512;

            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            XElement[] points = fixture.Descendants("DrawPoint").ToArray();
            XElement dmx = fixture.Element("DMX");

            if (points.Length == 0 || bulbSize <= 0 || dmx == null) return null;

            PropClass peProp = StartProp(fixture);
            if (peProp == null) return null;

            peProp.SequenceMethod = PropSequenceMethod.PixelEditor;
            peProp.StringType = PropStringType.RGB;
            peProp.BulbShape = PropBulbShapes.Circle;
            peProp.SetBulbSize(bulbSize);

            LoadBulbs(peProp, points);

            string universe = GetAttr(dmx, "Universe", "1");
            int pixel       = Convert.ToInt32(GetAttr(dmx, "Physical_Pixel_Number", "1"));
            int stCh        = Pixel2Channel(pixel);
            // Pixel 1 with 10 points gives channels 1 to 30. Pixel 5 with 10 points gives 13 to
            // 42.
            int endCh       = stCh + (peProp.LinePointCount * 3) - 1;

            peProp.IndividualChannels = true;
            peProp.SeparateIds = false;
            peProp.MaxChannels = maxChannels;
            peProp.DeviceType = LORDeviceType.DMX;
            // The grid is 'Regular,universe,start,end,', the same layout ConvertChannels writes
            // for DMX channels.
            peProp.ChannelGrid = "Regular," + universe + "," + stCh + "," + endCh + ",";
            peProp.Init();
            return peProp;
        }
        /// <summary>
        /// Same steps as ConvertDMX, except the grid starts with a network label and a two-digit
        /// hex unit.
        /// </summary>
        private PropClass ConvertCCR(XElement fixture)
        {
            const int maxChannels = 512;

            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            XElement[] points = fixture.Descendants("DrawPoint").ToArray();
            XElement ccr = fixture.Element("CCR");

            if (points.Length == 0 || bulbSize <= 0 || ccr == null) return null;

            PropClass peProp = StartProp(fixture);
            if (peProp == null) return null;

            peProp.SequenceMethod = PropSequenceMethod.PixelEditor;
            peProp.StringType = PropStringType.RGB;
            peProp.BulbShape = PropBulbShapes.Circle;
            peProp.SetBulbSize(bulbSize);

            LoadBulbs(peProp, points);

            int network = Convert.ToInt32(GetAttr(ccr, "Network", "0"));
            int baseUnit = Convert.ToInt32(GetAttr(ccr, "Base_Unit", "1"));
            int pixel = Convert.ToInt32(GetAttr(ccr, "Physical_Pixel_Number", "1"));
            int stChannel = Pixel2Channel(pixel);
            int endChannel = stChannel + (peProp.LinePointCount * 3) - 1;

            peProp.IndividualChannels = true;
            peProp.SeparateIds = false;
            peProp.MaxChannels = maxChannels;
            peProp.DeviceType = LORDeviceType.LOR;
            // Network 2 with Base_Unit 10 gives 'Aux B,0A,start,end,'.
            peProp.ChannelGrid = Network2LorName(network) + "," + baseUnit.ToString("X2") + "," + stChannel + "," + endChannel + ",";
            peProp.Init();
            return peProp;
        }
        /// <summary>
        /// Converts only when exactly one DrawPoint has Type 16. Every DrawPoint still becomes a
        /// bulb, because LoadBulbs is given all of them.
        /// </summary>
        private PropClass ConvertBulbOrFlood(XElement fixture, bool useOpacity)
        {
            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            int channelType = Convert.ToInt32(GetAttr(fixture, "Channel_Type", "0")); // 1 color, 2 dumb
            XElement[] points = fixture.Descendants("DrawPoint").ToArray();

            if (points.Length == 0 || channelType <= 0 || bulbSize <= 0) return null;

            // Number of actual pixels in this fixture
            int numRealPoints = points.Where((pt) => { return (pt.Attribute("Type").Value == "16"); }).Count();

            // Multi-pixel bulbs won't map well, so skip them for now.
            if (numRealPoints != 1) return null;

            PropClass peProp = StartProp(fixture);
            if (peProp == null) return null;

            peProp.SequenceMethod = PropSequenceMethod.Traditional;
            peProp.StringType = (channelType == 1) ? PropStringType.SingleColor : PropStringType.Dumb;

            if (useOpacity)
            {
                int maxOpacity = Convert.ToInt32(GetAttr(fixture, "Max_Opacity", "100"));
                // Integer math: Max_Opacity 50 gives 255*50/100 = 127, and the default of 100
                // gives 255.
                peProp.Opacity = (byte)(0xFF * maxOpacity / 100);
                peProp.BulbShape = PropBulbShapes.CircleHollow;

                // Nominal bulb for flood/spot light photo is 1 foot, bulb very big.
                peProp.SetBulbSize(bulbSize * 2); 
            }
            else
            {
                int vShape = Convert.ToInt32(GetAttr(fixture, "BulbShape", "0")); // See note below
                // MaestroLive (and the vis).  Bulb will be 0 or <lots>. Shape may be 0-2
                // other visualizers have: 0 = CIRCLE, 1 = SQUARE, 2 = LARGE, 3 = SMALL, 4 = LARGE_HOLLOW, 5 = SMALL_HOLLOW.
                // For now we'll simply check to see if its > 1: circle or square for 0,1; Hollow circle or Medium circle for 2,3.
                peProp.BulbShape = (PropBulbShapes) ((vShape >= (int) PropBulbShapes.Medium) ? vShape - 2 : (int) PropBulbShapes.Circle);
                peProp.SetBulbSize(bulbSize);
            }
            
            // import
            LoadBulbs(peProp, points);
            // Replaces DeviceType, the channel settings and ChannelGrid with values read from the
            // fixture's Channel descendants, and fills TraditionalColors.
            ConvertChannels(peProp, fixture);
            peProp.Init();
            return peProp;
        }

        // Create a PixelEditor prop from visualizer fixture element.
        // The visualizer element is an 'element' of the 'PictureElements' hash.
        // It is also a 'PictureElements_Data' and a 'PictureElementDrawable_Data'
        private PropClass ConvertString(XElement fixture)
        {
            const int chSingleColor   = 1;

            int fromVisX = 0, fromVisY = 0;
            int ptType, visX, visY;
            float fromPeX = 0, fromPeY = 0, peX, peY;
            // Sums the lengths of Type 2 lines in visualizer units, and the bulb count is derived
            // from this total.
            double pathDist = 0;
            
            int bulbSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            int bulbShape = Convert.ToInt32(GetAttr(fixture, "BulbShape", "0")); // 2 = mult cols s, 1 = two states m, 0 = two states small bulb
            int bulbSpacing = Convert.ToInt32(GetAttr(fixture, "BulbSpacing", "0"));
            int channelType = Convert.ToInt32(GetAttr(fixture, "Channel_Type", "0")); // 1 color, 2 dumb

            XElement[] points = fixture.Descendants("DrawPoint").ToArray();
            if (points.Length == 0 || channelType <= 0 || bulbSize <= 0) return null;

            // Number of arrow and line points in this fixture
            int arrowCount = points.Where((pt) => { return (pt.Attribute("Type").Value == "6"); }).Count();
            int pathCount = points.Where((pt) => { return (pt.Attribute("Type").Value == "2"); }).Count();

            // Skip prop types we don't handle.
            if (arrowCount == 0 || pathCount == 0) return null;

            PropClass peProp = StartProp(fixture);
            if (peProp == null) return null;

            peProp.SequenceMethod = PropSequenceMethod.Traditional;
            peProp.StringType = (channelType == chSingleColor) ? PropStringType.SingleColor : PropStringType.Dumb;
            peProp.BulbShape = (PropBulbShapes)((bulbShape >= (int)PropBulbShapes.Medium) ? bulbShape - 2 : (int)PropBulbShapes.Circle);
            peProp.SetBulbSize(bulbSize * 2);

            // We'll handle a single path (of any number of points), or any number of unconnected line segments.
            if (arrowCount == 1)
            {
                peProp.Shape = "Lines-Connected";
                foreach (var point in points)
                {
                    GetPointData(point, out ptType, out visX, out visY, out peX, out peY);
                    // Every point becomes a vertex whatever its type, so Parm1 below is the vertex
                    // count minus one.
                    peProp.AddLinePoint(peX, peY);

                    // if line, add up distance
                    if (ptType == 2)
                    {
                        // The int differences are widened to long before squaring, so large
                        // coordinates do not overflow.
                        long xSize = visX - fromVisX;
                        long ySize = visY - fromVisY;
                        double dist = Math.Sqrt((xSize * xSize) + (ySize * ySize));
                        pathDist += dist;
                    }

                    // save the visualizer location (for the next loop)
                    fromVisX = visX;
                    fromVisY = visY;
                }

                // We're connected -- so the LineData parameter becomes simply the count of pixels.
                peProp.Parm1 = peProp.LinePointCount - 1;

            }
            else  // "LinesUnoConnected"
            {
                peProp.Shape = "Lines-Unconnected";              
                foreach (var point in points)
                {
                    GetPointData(point, out ptType, out visX, out visY, out peX, out peY);
                    // Each Type 2 point closes a segment from the previous point. A point of any
                    // other type only sets where the next segment starts.
                    if (ptType == 2)
                    {
                        // We start on a segment, and add these points for this segment.
                        peProp.AddLinePoint(fromPeX, fromPeY);
                        peProp.AddLinePoint(peX, peY);

                        long xSize = visX - fromVisX;
                        long ySize = visY - fromVisY;
                        double dist = Math.Sqrt((xSize * xSize) + (ySize * ySize));
                        pathDist += dist;
                    }

                    fromVisX = visX;
                    fromVisY = visY;
                    fromPeX = peX;
                    fromPeY = peY;
                }

                // We're not connected -- so the LineData parameter becomes the count of segments
                // (half the line count, since line count is actually twice that).
                peProp.Parm1 = peProp.LinePointCount / 2;
            }

            // create bulb set
            {
                // bulbSpacing is added to both the numerator and the denominator. With pathDist
                // 1500, spacing 0 and bulbSize 2, this is 99.98 / 3.854 ≈ 25.9, which truncates to
                // 25.
                int nBulbsForTwoStates = (int)((pathDist / 15.00317624 + bulbSpacing) / (bulbSize * 1.927105298 + bulbSpacing));

                peProp.Parm2 = nBulbsForTwoStates;                
                ConvertChannels(peProp, fixture);
                peProp.Init();
                return peProp;
            }
        }

        /// <summary>
        /// A fixture with no Name yields null, and every converter then returns null.
        /// </summary>
        private PropClass StartProp(XElement fixture)
        {
            string name = GetAttr(fixture, "Name", string.Empty);
            if (string.IsNullOrEmpty(name)) return null;

            string comment = GetAttr(fixture, "Comment", string.Empty);
            return new PropClass() { Name = name, Comment = comment, ShapeType = PropShapeType.Predefined, StartLocation = "n/a"};
        }

        /// <summary>
        /// Three channels per pixel, counted from one: pixel 1 maps to 1, pixel 2 to 4 and pixel 0
        /// to -2.
        /// </summary>
        private int Pixel2Channel(int pixel)
        {
            return (pixel - 1) * 3 + 1;
        }

        // Load bulbs into the given prop
        private void LoadBulbs(PropClass peProp, XElement[] points)
        {
            // Gives one bulb per point. Parm1 is set to the point count and Parm2 to 1.
            peProp.Shape = "Bulbs";
            int ptType, visX, visY;
            float peX, peY;

            foreach (XElement point in points)
            {
                GetPointData(point, out ptType, out visX, out visY, out peX, out peY);
                peProp.AddLinePoint(peX, peY);
            }
            peProp.Parm1 = peProp.LinePointCount;
            peProp.Parm2 = 1;
        }

        private void ConvertChannels(PropClass peProp, XElement fixture)
        {
            // Descendants finds Channel elements at any depth and returns them in document order.
            IEnumerable<XElement> channels = fixture.Descendants("Channel");

            peProp.IndividualChannels = true;
            peProp.SeparateIds = false;
            peProp.MaxChannels = 512;
            peProp.DeviceType = LORDeviceType.None;
            List<string> allGrids = new List<string>();
            List<string> allColors = new List<string>();

            foreach (XElement channel in channels)
            {
                if (peProp.StringType == PropStringType.DumbRGB && allGrids.Count > 0) continue;

                int deviceType = Convert.ToInt32(GetAttr(channel, "DeviceType", "0"));
                // A channel with DeviceType 0 adds neither a grid entry nor a color.
                if (deviceType != 0)
                {
                    int network = Convert.ToInt32(GetAttr(channel, "Network", "0"));
                    int controller  = Convert.ToInt32(GetAttr(channel, "Controller", "1"));
                    int channelNum  = Convert.ToInt32(GetAttr(channel, "Channel", "1"));
                    Color color     = ColorUtils.FromLorColor(Convert.ToInt32(GetAttr(channel, "Color", "16777215")));
                    int subType     = Convert.ToInt32(GetAttr(channel, "Sub_Type", "0")); // We don't handle any sequencing yet
                    int subParm     = Convert.ToInt32(GetAttr(channel, "Sub_Parm", "0"));

                    // Determine device type.  Do it once for each prop.
                    if (peProp.DeviceType == LORDeviceType.None)
                    {
                        switch (deviceType)
                        {
                            case 1:
                                peProp.DeviceType = LORDeviceType.LOR;
                                break;
                            case 7:
                                peProp.DeviceType = LORDeviceType.DMX;
                                break;
                        }
                    }

                    // These are regular named controller channels - 'Regular,chan,chan,chan..'
                    // we don't handle sub_type sequencing... but we don't even handle that on the sequencer grid currently.
                    switch (peProp.DeviceType)
                    {
                        case LORDeviceType.LOR:
                            // Network 0, controller 1 and channel 5 give 'Regular,01,5,5,'.
                            allGrids.Add(Network2LorName(network) + "," + controller.ToString("X2") + "," + channelNum + "," + channelNum + ",");
                            break;
                        case LORDeviceType.DMX:
                            // The network number is written as the universe: network 2 and channel
                            // 5 give 'Regular,2,5,5,'.
                            allGrids.Add("Regular" + "," + network  + "," + channelNum + "," + channelNum + ",");
                            break;
                    }

                    // Strict ranges are tried first, so (200,20,20) is Red. The first color that
                    // matches none becomes the single custom color. Later unmatched colors are
                    // checked against looser ranges and otherwise count as White, so a second
                    // (90,0,200) becomes White.
                    if      (color.R >= 128 && color.G <  40 && color.B <  40) allColors.Add("Red");
                    else if (color.R <  40 && color.G >= 128 && color.B <  40) allColors.Add("Green");
                    else if (color.R <  40 && color.G <  40 && color.B >= 128) allColors.Add("Blue");
                    else if (color.R > 250 && color.G > 250 && color.B > 250) allColors.Add("White");
                    else if (color.R > 250 && color.G > 250 && color.B <  50) allColors.Add("Yellow");
                    else if (color.R > 100 && color.R < 160 && color.G < 60 && color.B > 100 && color.B < 160) allColors.Add("Purple");
                    else if (color.R > 250 && color.G > 130 && color.G < 180 && color.B <  50) allColors.Add("Orange");
                    else if (!allColors.Contains("Custom"))
                    {
                        // If the color isn't one of the known ones, then classify as 'custom'
                        // Our custom support in pixel editor currently only supports one custom color.
                        allColors.Add("Custom");
                        peProp.CustomBulbColor = color;
                    }
                    else if (color.R > 100 && color.G <  10 && color.B <  10) allColors.Add("Red");
                    else if (color.R <  10 && color.G > 100 && color.B <  10) allColors.Add("Green");
                    else if (color.R <  10 && color.G <  10 && color.B > 100) allColors.Add("Blue");
                    else if (color.R > 100 && color.G > 100 && color.B <  10) allColors.Add("Yellow");
                    else allColors.Add("White");
                }
            }

            // Colors are joined with commas and grid entries with semicolons, each list in channel
            // order.
            peProp.TraditionalColors = String.Join(",", allColors.ToArray());
            peProp.ChannelGrid = String.Join(";", allGrids.ToArray());
        }

        /// <summary>
        /// Network 0 gives 'Regular', 1 gives 'Aux A' and 2 gives 'Aux B'.
        /// </summary>
        private string Network2LorName(int network)
        {
            // labels nets as either 'Regular', or 'Aux A', 'Aux B', etc.
            return (network == 0) ? "Regular" : "Aux " + (char)('A' + network - 1);
        }
    }
}

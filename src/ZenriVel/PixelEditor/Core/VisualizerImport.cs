/*
 * Reads a visualizer layout XML document and turns its drawn fixtures into preview props and its
 * item groups into prop groups. LoadVisFile is the entry point. It first sets importWidth and
 * importHeight, either from the Background element or from the largest DrawPoint coordinates, and
 * only then calls LoadPropsAndFixtures, because GetPointData divides every point by those two
 * fields. Each DrawObject is sent by its Fixture_Type to a converter. The converter checks the
 * element, builds the prop with StartProp, loads its points, fills in channel assignments and
 * calls Init last. Converters return null for anything they cannot use, and the caller skips those
 * fixtures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Core
{
    /// <summary>
    /// Used to import the visualizer file
    /// </summary>
    public class VisualizerImport
    {
        /// <summary>
        /// Size of the visualizer drawing area, set by LoadVisFile before any fixture is converted.
        /// GetPointData divides every X and Y by these values, and LoadPropsAndFixtures imports no
        /// fixtures unless both are positive.
        /// </summary>
        private float importWidth;
        private float importHeight;

        /// <summary>
        /// Returns an empty string on success, or a message when the size cannot be found. A
        /// missing file, malformed XML, a missing required attribute or a non-numeric value throws
        /// instead of returning a message.
        /// </summary>
        public string LoadVisFile(string filename, PreviewClass preview)
        {
            XDocument xdoc = XDocument.Load(filename);
            XElement background = xdoc.Root.Element("Background");
            if (background == null)
            {
                // Without a Background element the size comes from every DrawPoint in the
                // document, and the preview's background image and brightness are left unchanged.
                var backgroundPoints = xdoc.Root.Descendants("DrawPoint");
                if (backgroundPoints.Count() == 0)
                    return "Unable to determine width and height";      // fail

                // Determine how wide it is based on the draw points
                this.importWidth = -1;
                this.importHeight = -1;
                foreach (var point in backgroundPoints)
                {
                    this.importWidth = Math.Max(this.importWidth, Convert.ToSingle(point.Attribute("X").Value));
                    this.importHeight = Math.Max(this.importHeight, Convert.ToSingle(point.Attribute("Y").Value));
                }

                // Adding one keeps the farthest point just inside the range: a largest X of 99
                // gives a width of 100, so that point maps to 0.98 rather than 1.
                this.importWidth++;
                this.importHeight++;
            }
            else
            {
                // Both editor size attributes are required in this branch; if either is missing,
                // reading Value throws.
                this.importWidth = Convert.ToSingle(background.Attribute("EditorWidthTwips").Value);
                this.importHeight = Convert.ToSingle(background.Attribute("EditorHeightTwips").Value);
                var picFilename = background.Attribute("PicFileName");
                // A missing PicFileName gives an empty background file name; otherwise the path is
                // resolved against the pictures folder.
                var actualPicFilename = picFilename == null ? string.Empty : LORPath.ResolveFilePath(picFilename.Value, LORPath.enumLORPathID.MyPicturesFolder);
                preview.BackgroundFile = actualPicFilename;
                // Integer division: an intensity of 100 gives brightness 20, and 7 gives 1.
                preview.Brightness = Convert.ToInt32(background.Attribute("PicIntensity").Value) / 5;
            }

            // Runs only after the size is known, since every point conversion depends on it.
            LoadPropsAndFixtures(xdoc, preview);

            return string.Empty;
        }

        /// <summary>
        /// Builds the groups first so fixtures can be attached to them by ID as they are imported.
        /// Only groups that received at least one prop are added to the preview.
        /// </summary>
        private void LoadPropsAndFixtures(XDocument xdoc, PreviewClass preview)
        {
            List<XElement> items = new List<XElement>();
            XElement itemsNode = xdoc.Root.Element("Items");
            if (itemsNode != null)
            {
                // this will return each child node of items, performing the select on the enumerator only allows us to loop over the collection once, this fixes it.
                items = itemsNode.Elements("Item").Select(node => node).ToList();
            }

            // iterate through each fixture that is a "group" and load it up as a prop group
            Dictionary<int, PropGroup> itemGroups = new Dictionary<int, PropGroup>();
            foreach (var item in items)
            {
                // An item counts as a group only if it has a name, a positive ID and at least one
                // AssignedObject child.
                int assignedCount = item.Elements("AssignedObject").Count();
                string groupName = GetAttr(item, "Name", string.Empty);
                int id = Convert.ToInt32(GetAttr(item, "ID", "0"));
                // make sure that it's a group
                if (!string.IsNullOrEmpty(groupName) && id > 0 && assignedCount > 0)
                {
                    // ok it is, register it
                    PropGroup group = new PropGroup();
                    group.Name = groupName;
                    group.Arrangement = PropGroupArrangement.Preview;
                    // A repeated group ID makes Dictionary.Add throw, which stops the whole
                    // import.
                    itemGroups.Add(id, group);
                }
            }

            // now iterate through each fixture
            var fixtureList = xdoc.Root.Element("DrawObjects");
            // If the size is not positive, no fixtures are imported, so every group stays empty
            // and is dropped below.
            if (fixtureList != null && this.importWidth > 0 && this.importHeight > 0)
            {
                foreach (var fixture in fixtureList.Elements("DrawObject").Select(node => node).ToList())   // put it into a list so we can iterate it multiple times
                {
                    string id = GetAttr(fixture, "ID", string.Empty);
                    // Fixtures without AssignedItem get 0, which never matches a group because
                    // group IDs must be positive.
                    int group = Convert.ToInt32(GetAttr(fixture, "AssignedItem", "0"));

                    // import the prop
                    var prop = ImportFixture(fixture);
                    if (prop != null)
                    {
                        // ok it's a valid fixture
                        prop.Name = preview.props.CreateUniqueName(prop.Name);
                        // The name was made unique against props already in the preview. A fixture
                        // joins at most one group.
                        preview.props.Add(prop);
                        PropGroup itemGroup;
                        if (itemGroups.TryGetValue(group, out itemGroup))
                            itemGroup.AddProp(prop);
                    }
                }
            }

            // now add any non empty groups to the model
            foreach (var group in itemGroups.Values)
            {
                // Groups that no fixture referenced, or whose fixtures were all rejected, are
                // discarded.
                if (group.PropCount > 0)
                {
                    group.Name = preview.propGroups.CreateUniqueName(group.Name);
                    preview.propGroups.Add(group);
                }
            }
        }

        /// <summary>
        /// Returns the default when the attribute is absent, so callers that parse numbers throw
        /// only on values that are present but malformed.
        /// </summary>
        private string GetAttr(XElement elem, string attrName, string defaultValue)
        {
            string ret = defaultValue;
            var attr = elem.Attribute(attrName);
            if (attr != null)
                ret = attr.Value;

            return ret;
        }

        /// <summary>
        /// Maps a visualizer point into the preview's -1..1 space, with Y flipped because
        /// visualizer Y grows downward. Example with a 1000 by 1000 area: X 250, Y 250 gives peX
        /// -0.5 and peY 0.5, and X 0, Y 0 gives -1 and 1. Type, X and Y must be present and
        /// integer, or this throws.
        /// </summary>
        private void GetPointData(XElement point, out int ptType, out int visX, out int visY, out float peX, out float peY)
        {
            ptType = Convert.ToInt32(point.Attribute("Type").Value);
            visX = Convert.ToInt32(point.Attribute("X").Value);
            visY = Convert.ToInt32(point.Attribute("Y").Value);

            peX = (((float)visX / this.importWidth) * 2f) - 1f;
            peY = 1f - (((float)visY / this.importHeight) * 2f);
        }

        /// <summary>
        /// Chooses a converter by Fixture_Type; a missing or unknown type yields null. Type 2
        /// passes true and gets opacity bulbs, while type 3 passes false and keeps its BulbShape
        /// attribute.
        /// </summary>
        private PropClass ImportFixture(XElement fixture)
        {
            int fixtureType = Convert.ToInt32(GetAttr(fixture, "Fixture_Type", "0"));

            switch (fixtureType)
            {
                case 1:         // string
                    return this.ConvertString(fixture);
                case 2:         // bulb
                    return this.ConvertBulbOrFlood(fixture, true);
                case 3:         // flood
                    return this.ConvertBulbOrFlood(fixture, false);
                case 4:         // CCR
                    return this.ConvertCCR(fixture);
                case 5:         // DMX
                    return this.ConvertDMX(fixture);
                default:
                    return null; // what?
            }
        }

        /// <summary>
        /// Accepts the fixture only if it has points, a positive BulbSize and a DMX child element.
        /// Every point becomes one RGB pixel, and the pixels take one contiguous channel block in
        /// the universe.
        /// </summary>
        private PropClass ConvertDMX(XElement fixture)
        {
            int pixelSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));

            // first gather the points
            var points = fixture.Descendants("DrawPoint").ToArray();

            // get props
            XElement dmx = fixture.Element("DMX");

            // sanity check everything out
            if (points.Length == 0 || pixelSize <= 0 || dmx == null)
                return null;            // can't work without required data

            // ok looks valid, lets convert it!
            PropClass peProp = this.StartProp(fixture);
            if (peProp == null)
                return null;

            // set up props
            peProp.SequenceMethod = PropSequenceMethod.PixelEditor;
            peProp.StringType = PropStringType.RGB;
            peProp.BulbShape = PropBulbShapes.Round;
            peProp.SetBulbSize(pixelSize);

            // load the bulbs
            this.LoadBulbs(peProp, points);

            // now convert the channels
            string universe = GetAttr(dmx, "Universe", "1");
            int dxStartPixel = Convert.ToInt32(GetAttr(dmx, "Physical_Pixel_Number", "1"));
            int peChanStart = this.Pixel2Channel(dxStartPixel);
            // Uses the point count after LoadBulbs, at three channels per pixel. Example: start
            // pixel 5 gives channel 13, and 10 points end at 42, so universe 1 yields
            // Regular,1,13,42,.
            int peChanEnd = peChanStart + (peProp.LinePointCount * 3) - 1;

            peProp.IndividualChannels = true;
            peProp.SeparateIds = false;
            peProp.MaxChannels = 512;
            peProp.DeviceType = LORDeviceType.DMX;
            peProp.ChannelGrid = "Regular," + universe + "," + peChanStart + "," + peChanEnd + ",";

            // Init is called only after the shape, points and channels are all set.
            peProp.Init();
            return peProp;
        }

        /// <summary>
        /// Same flow as ConvertDMX, but it requires a CCR child and writes an LOR channel block
        /// addressed by network and base unit.
        /// </summary>
        private PropClass ConvertCCR(XElement fixture)
        {
            int pixelSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            
            // first gather the points
            var points = fixture.Descendants("DrawPoint").ToArray();

            // get props
            XElement ccr = fixture.Element("CCR");

            // sanity check everything out
            if (points.Length == 0 || pixelSize <= 0 || ccr == null)
                return null;            // can't work without required data

            // ok looks valid, lets convert it!
            PropClass peProp = this.StartProp(fixture);
            if (peProp == null)
                return null;

            // set up props
            peProp.SequenceMethod = PropSequenceMethod.PixelEditor;
            peProp.StringType = PropStringType.RGB;
            peProp.BulbShape = PropBulbShapes.Round;
            peProp.SetBulbSize(pixelSize);

            // load the bulbs
            this.LoadBulbs(peProp, points);
            
            // now convert the channels
            int network = Convert.ToInt32(GetAttr(ccr, "Network", "0"));
            int controller = Convert.ToInt32(GetAttr(ccr, "Base_Unit", "1"));
            int ccrStartPixel = Convert.ToInt32(GetAttr(ccr, "Physical_Pixel_Number", "1"));
            int peChanStart = this.Pixel2Channel(ccrStartPixel);
            int peChanEnd = peChanStart + (peProp.LinePointCount * 3) - 1;

            peProp.IndividualChannels = true;
            peProp.SeparateIds = false;
            peProp.MaxChannels = 512;
            peProp.DeviceType = LORDeviceType.LOR;
            // The controller is written as two uppercase hex digits. Base unit 10 on network 0,
            // starting at pixel 1 with 50 points, gives Regular,0A,1,150,.
            peProp.ChannelGrid = this.Network2LorName(network) + "," + controller.ToString("X2") + "," + peChanStart + "," + peChanEnd + ",";

            peProp.Init();
            return peProp;
        }

        /// <summary>
        /// Needs points, a positive Channel_Type and BulbSize, and at least one point of Type 16.
        /// Every point, whatever its type, is still loaded as a bulb. A point without a Type
        /// attribute throws in the check.
        /// </summary>
        private PropClass ConvertBulbOrFlood(XElement fixture, bool useOpacity)
        {
            int pixelSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            int pixelStringType = Convert.ToInt32(GetAttr(fixture, "Channel_Type", "0"));

            // first gather the points
            var points = fixture.Descendants("DrawPoint").ToArray();

            // sanity check everything out
            if (points.Length == 0 || pixelStringType <= 0 || pixelSize <= 0)
                return null;            // can't work without required data

            // check for invalid point types (16 = bulb point)
            if (points.Where(pt => pt.Attribute("Type").Value == "16").Count() == 0)
                return null;        // must have some bulbs

            // ok looks valid, lets convert it!
            PropClass peProp = this.StartProp(fixture);
            if (peProp == null)
                return null;

            // set up props
            peProp.SequenceMethod = PropSequenceMethod.Traditional;
            // Channel_Type 1 is treated as single colour, one channel a node, and any other
            // positive value as a blend of one channel per colour.
            peProp.StringType = PropStringType.Traditional;
            if (pixelStringType != 1)
                peProp.TraditionalType = PropTraditionalType.Blend;
            if (useOpacity)
            {
                int maxOpacity = Convert.ToInt32(GetAttr(fixture, "Max_Opacity", "100"));
                // Scales a 0–100 percentage to 0–255 with integer arithmetic: 50 gives 127, and
                // 100 gives 255.
                peProp.Opacity = (byte)(0xFF * maxOpacity / 100);
                peProp.BulbShape = PropBulbShapes.Opacity;
                // Opacity bulbs are drawn at twice the BulbSize.
                peProp.SetBulbSize(pixelSize * 2);
            }
            else
            {
                int pixelBulbShape = Convert.ToInt32(GetAttr(fixture, "BulbShape", "0"));
                // Shape values 0 and 1 both become Round. Higher values are cast to the enum value
                // two lower, so 5 becomes enum value 3.
                peProp.BulbShape = pixelBulbShape < 2 ? PropBulbShapes.Round : (PropBulbShapes)(pixelBulbShape - 2);
                peProp.SetBulbSize(pixelSize);
            }

            // load the bulbs
            
            this.LoadBulbs(peProp, points);

            // now convert the channels
            this.ConvertChannels(peProp, fixture);

            peProp.Init();
            return peProp;
        }

        /// <summary>
        /// Requires points, a positive Channel_Type and BulbSize, at least one start point (Type 6)
        /// and at least one line point (Type 2). Points are turned into line segments and their
        /// drawn length is summed in visualizer units. That length, with the bulb size and spacing,
        /// gives the string count stored in Parm2.
        /// </summary>
        private PropClass ConvertString(XElement fixture)
        {
            // first pull in the props
            int pixelSize = Convert.ToInt32(GetAttr(fixture, "BulbSize", "0"));
            int pixelBulbShape = Convert.ToInt32(GetAttr(fixture, "BulbShape", "0"));
            int pixelBulbSpacing = Convert.ToInt32(GetAttr(fixture, "BulbSpacing", "0"));
            int pixelStringType = Convert.ToInt32(GetAttr(fixture, "Channel_Type", "0"));

            // next the points
            var points = fixture.Descendants("DrawPoint").ToArray();

            // sanity check everything out
            if (points.Length == 0 || pixelStringType <= 0 || pixelSize <= 0)
                return null;            // can't work without required data

            // These filters read the Type attribute of every point, so any point without one
            // throws.
            int startPointCount = points.Where(pt => pt.Attribute("Type").Value == "6").Count();       // start points
            int linePointCount = points.Where(pt => pt.Attribute("Type").Value == "2").Count();        // line points

            // check number of points
            if (startPointCount == 0 || linePointCount == 0)
                return null;        // must have at least one start point and one line point, same with a box prop

            // ok looks valid, lets convert it!
            PropClass peProp = this.StartProp(fixture);
            if (peProp == null)
                return null;

            // set up props
            peProp.SequenceMethod = PropSequenceMethod.Traditional;
            peProp.StringType = PropStringType.Traditional;
            if (pixelStringType != 1)
                peProp.TraditionalType = PropTraditionalType.Blend;
            peProp.BulbShape = pixelBulbShape < 2 ? PropBulbShapes.Round : (PropBulbShapes)(pixelBulbShape - 2);
            peProp.SetBulbSize(pixelSize * 2);

            // next, the points get complicated, visualizer has this convoluted concept of points per string
            // just convert them to a shoelace *UGH*

            int peXlast = 0;
            // The previous position starts at 0,0 in both visualizer and preview space. A line
            // point that comes first is therefore measured from the visualizer origin and, in the
            // unconnected case, joined to the preview centre.
            int peYlast = 0;
            int peXstart = 0;
            int peYstart = 0;
            float peXbox;
            float peYbox;
            float peXline = 0f;
            float peYline = 0f;
            // Running total of line segment lengths, in visualizer units.
            double peDistance = 0.0;

            // load the bulbs
            if (startPointCount == 1)
            {
                // do it as a shoelace
                peProp.Shape = "Lines-Connected";
                // With one start point, all points, start points included, form one connected
                // polyline, and each line point adds its distance from the point before it. Parm1
                // then holds one less than the line point count.
                foreach (var point in points)
                {
                    int peType;
                    this.GetPointData(point, out peType, out peXstart, out peYstart, out peXbox, out peYbox);
                    peProp.AddLinePoint(peXbox, peYbox);
                    if (peType == 2)        // line point
                    {
                        // The differences are held as long, so the squares are computed in 64-bit.
                        // Example: from 0,0 to 300,400 the length is 500.
                        long peDx = peXstart - peXlast;
                        long peDy = peYstart - peYlast;
                        double peLineLength = Math.Sqrt((peDx * peDx) + (peDy * peDy));

                        peDistance += peLineLength;
                    }

                    peXlast = peXstart;
                    peYlast = peYstart;
                }

                // save closure parm
                peProp.Parm1 = peProp.LinePointCount - 1;
            }
            else
            {
                // With several start points, each line point adds a separate two-point segment
                // from the previous point, of any type, to itself. The prop then holds two line
                // points per segment, and Parm1 holds the segment count.
                peProp.Shape = "Lines-Unconnected";     // probably more than necessary, but this is how tabs are built
                
                foreach (var point in points)
                {
                    int peType;
                    this.GetPointData(point, out peType, out peXstart, out peYstart, out peXbox, out peYbox);
                    if (peType == 2)        // line point
                    {
                        peProp.AddLinePoint(peXline, peYline);
                        peProp.AddLinePoint(peXbox, peYbox);
                        long peDx = peXstart - peXlast;
                        long peDy = peYstart - peYlast;
                        double peLineLength = Math.Sqrt((peDx * peDx) + (peDy * peDy));

                        peDistance += peLineLength;
                    }

                    peXlast = peXstart;
                    peYlast = peYstart;
                    // Remembered in preview space as the start of the next segment.
                    peXline = peXbox;
                    peYline = peYbox;
                }

                peProp.Parm1 = peProp.LinePointCount / 2;
            }

            // get the string data
            int peStrings = (int)(((peDistance / 15.00317624) + pixelBulbSpacing) / ((pixelSize * 1.927105298) + pixelBulbSpacing));
            peProp.Parm2 = peStrings;

            // now convert the channels
            this.ConvertChannels(peProp, fixture);
            
            peProp.Init();
            return peProp;

        }

        /// <summary>
        /// Returns null for a fixture with no Name, which makes every converter reject it.
        /// Otherwise it sets the fields shared by all imported props.
        /// </summary>
        private PropClass StartProp(XElement fixture)
        {
            string name = GetAttr(fixture, "Name", string.Empty);
            if (string.IsNullOrEmpty(name))
                return null;

            PropClass peProp = new PropClass();
            peProp.Name = name;
            peProp.Comment = GetAttr(fixture, "Comment", string.Empty);
            peProp.ShapeType = PropShapeType.Predefined;
            peProp.StartLocation = "n/a";

            return peProp;
        }
        
        /// <summary>
        /// Convert a Visualizer pixel number to a controller channel
        /// </summary>
        /// <param name="pixel">The visualizer pixel number</param>
        /// <returns>The controller channel number</returns>
        private int Pixel2Channel(int pixel)
        {
            // Three channels per pixel, both counted from 1: pixel 1 maps to channel 1, pixel 2 to
            // 4, and pixel 5 to 13.
            return ((pixel - 1) * 3) + 1;
        }

        /// <summary>
        /// Loads all the prop points into PixelEditor
        /// </summary>
        /// <param name="peProp">The new prop</param>
        /// <param name="points">The points to load</param>
        private void LoadBulbs(PropClass peProp, XElement[] points)
        {
            // load the bulbs
            peProp.Shape = "Bulbs";
            // Every point, whatever its Type, becomes one bulb at its scaled preview position.
            // Parm1 then holds the resulting point count, and Parm2 records a single string.
            foreach (var point in points)
            {
                int peType;
                int peX;
                int peY;
                float peXbox;
                float peYbox;
                this.GetPointData(point, out peType, out peY, out peX, out peXbox, out peYbox);
                peProp.AddLinePoint(peXbox, peYbox);
            }

            // save closure parm
            peProp.Parm1 = peProp.LinePointCount;

            // and the string count
            peProp.Parm2 = 1;      // one string in bulb data
        }

        /// <summary>
        /// Converts the channels in a Visualizer prop to PixelEditor
        /// </summary>
        /// <param name="peProp">The PixelEditor prop info</param>
        /// <param name="fixture">The Visualizer fixture information</param>
        private void ConvertChannels(PropClass peProp, XElement fixture)
        {
            // Descendants reads Channel elements at any depth in document order. That order sets
            // the order of both the colour list and the channel grid.
            var channels = fixture.Descendants("Channel");

            // now the odd channel mess
            peProp.IndividualChannels = true;
            peProp.SeparateIds = false;
            peProp.MaxChannels = 512;
            // Starts as None. The first channel whose DeviceType is 1 or 7 fixes LOR or DMX for
            // the whole prop, and later channels use that choice whatever their own type.
            peProp.DeviceType = LORDeviceType.None;
            List<string> channelGrids = new List<string>();
            List<string> tradColors = new List<string>();
            // For a DumbRGB prop, once one grid entry exists, every later channel is skipped,
            // including its colour.
            foreach (var channel in channels)
            {
                // eliminate duplicate dumb RGB channel sets
                if (peProp.StringType == PropStringType.DumbRGB && channelGrids.Count > 0)
                    continue;
                // Channels with DeviceType 0 are skipped entirely. A nonzero type other than 1 or
                // 7, seen while the device is still None, adds no grid entry but still adds a
                // colour.
                int vizDeviceType = Convert.ToInt32(GetAttr(channel, "DeviceType", "0"));
                if (vizDeviceType == 0)     // no device
                    continue;

                int vizNetwork = Convert.ToInt32(GetAttr(channel, "Network", "0"));
                int vizController = Convert.ToInt32(GetAttr(channel, "Controller", "1"));
                int vizChannel = Convert.ToInt32(GetAttr(channel, "Channel", "1"));
                Color color = ColorUtils.FromLorColor(Convert.ToInt32(GetAttr(channel, "Color", "16777215")));
                int vizMonoSubType = Convert.ToInt32(GetAttr(channel, "Sub_Type", "0"));
                int vizMonoSubParm = Convert.ToInt32(GetAttr(channel, "Sub_Parm", "0"));

                // get the device type
                if (peProp.DeviceType == LORDeviceType.None)
                {
                    switch (vizDeviceType)
                    {
                        case 1:
                            peProp.DeviceType = LORDeviceType.LOR;
                            break;
                        case 7:
                            peProp.DeviceType = LORDeviceType.DMX;
                            break;
                    }
                }

                // Example: network 1, controller 3, channel 7 gives Aux A,03,7,7, on LOR and
                // Regular,1,7,7, on DMX.
                switch (peProp.DeviceType)
                {
                    case LORDeviceType.LOR:
                        channelGrids.Add(this.Network2LorName(vizNetwork) + "," + vizController.ToString("X2") + "," + vizChannel + "," + vizChannel + ",");
                        break;
                    case LORDeviceType.DMX:
                        channelGrids.Add("Regular," + vizNetwork + "," + vizChannel + "," + vizChannel + ",");
                        break;
                }

                // Broad thresholds are tried first. The first colour that matches none of them
                // becomes Custom and is stored as the custom bulb colour. Later unmatched colours
                // fall through to narrower tests that end in White, so at most one Custom appears.
                // Example: with Custom already used, 200,200,5 fails the first Yellow test, which
                // needs red above 250, but passes the later one.
                if (color.R >= 0x80 && color.G < 0x28 && color.B < 0x28)
                    tradColors.Add("Red");
                else if (color.R < 0x28 && color.G >= 0x80 && color.B < 0x28)
                    tradColors.Add("Green");
                else if (color.R < 0x28 && color.G < 0x28 && color.B >= 0x80)
                    tradColors.Add("Blue");
                else if (color.R > 0xFA && color.G > 0xFA && color.B > 0xFA)
                    tradColors.Add("White");
                else if (color.R > 0xFA && color.G > 0xFA && color.B < 0x32)
                    tradColors.Add("Yellow");
                else if (color.R > 0x64 && color.R < 0xA0 && color.G < 0x3C && color.B > 0x64 && color.B < 0xA0)
                    tradColors.Add("Purple");
                else if (color.R > 0xFA && color.G > 0x82 && color.G < 0xB4 && color.B < 0x32)
                    tradColors.Add("Orange");
                else if (!tradColors.Contains("Custom"))
                {
                    tradColors.Add("Custom");
                    peProp.CustomBulbColor = color;
                }
                else if (color.R > 0x64 && color.G < 0x0A && color.B < 0x0A)
                    tradColors.Add("Red");
                else if (color.R < 0x0A && color.G > 0x64 && color.B < 0x0A)
                    tradColors.Add("Green");
                else if (color.R < 0x0A && color.G < 0x0A && color.B > 0x64)
                    tradColors.Add("Blue");
                else if (color.R > 0x64 && color.G > 0x64 && color.B < 0x0A)
                    tradColors.Add("Yellow");
                else
                    tradColors.Add("White");
            }

            // Both lists are joined in channel order, colours by commas and grid entries by
            // semicolons, for example Regular,01,1,1,;Regular,01,2,2,. With no usable channels,
            // both strings are empty.
            peProp.TraditionalColors = string.Join(",", tradColors.ToArray());
            peProp.ChannelGrid = string.Join(";", channelGrids.ToArray());
        }

        /// <summary>
        /// Converts a network value into a controller network name
        /// </summary>
        /// <param name="network">The visualizer "network" value</param>
        /// <returns>The network name</returns>
        private string Network2LorName(int network)
        {
            // Network 0 is the regular network; 1 gives Aux A, 2 gives Aux B, and so on through
            // the letters.
            if (network == 0)
                return "Regular";

            return "Aux " + (char)('A' + (network - 1));
        }
    }
}

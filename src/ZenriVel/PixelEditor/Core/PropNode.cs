/*
 * Describes each bulb of a prop: the controller channels that drive it, its cell in the effect
 * buffer, and one or more screen points. ChannelStruct names a single channel and formats it for
 * display. ScreenPoint keeps a position in the prop's own space and derives its screen position
 * from the prop's offset, rotation and scale. PropNodeClass owns a node's channels and points, and
 * its UpdateScreenCoordinates refreshes every point and the node's bounding box together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZenriVel.DotNetShared;

namespace ZenriVel.PixelEditor.Core {
    public struct ChannelStruct {
        public LORDeviceType devtype;
        public int netnum;
        public byte unitnum;
        public short circuit;

        public string ChannelString() {
            return PreviewClass.Channel2String((int) devtype, netnum, unitnum, circuit);
        }

        public override string ToString() {
            var retval = devtype.ToString();
            switch (devtype) {
                case LORDeviceType.LOR:
                    // Aux networks are lettered from netnum: 1 gives "Aux B" and 2 gives "Aux C".
                    // Example: LOR, netnum 0, unit 10, circuit 5 gives "LOR-Regular-unit
                    // 0A-circuit 5".
                    var net = netnum == 0 ? "Regular" : "Aux " + ((char) ('A' + netnum));
                    var unitstr = unitnum.ToString("X2");
                    retval += "-" + net + "-unit " + unitstr + "-circuit " + circuit;
                    break;

                case LORDeviceType.DMX:
                    // Example: universe 2, circuit 7 gives "DMX-univ 2-channel 7"; other device
                    // types show only their name.
                    retval += $"-univ {netnum}-channel {circuit}";
                    break;
            }
            return retval;
        }
    }

    public class ScreenPoint {
        /// <summary>
        /// Position in the prop's own space, from which the screen position is computed.
        /// </summary>
        private double baseX;
        private double baseY;

        public float ScreenX { get; private set; }
        public float ScreenY { get; private set; }
        public float previewBrightness { get; private set; }
        public int BulbIdx { get; set; }

        public ScreenPoint(double x, double y, float brightness = 1F) {
            baseX = x;
            baseY = y;
            ScreenX = (float) x;
            ScreenY = (float) y;
            // Brightness is capped at 1 but not bounded below.
            previewBrightness = Math.Min(1, brightness);
        }

        /// <summary>
        /// Changes only the base; ScreenX and ScreenY keep their old values until
        /// UpdateScreenCoordinates runs.
        /// </summary>
        internal void UpdateBase(double x, double y) {
            baseX = x;
            baseY = y;
        }

        internal void UpdateBase(PointF pt) {
            baseX = pt.X;
            baseY = pt.Y;
        }

        public void UpdateScreenCoordinates(PropClass prop) {
            if (prop.IsFreeform) {
                ScreenX = (float) (prop.offsetX + baseX);
                ScreenY = (float) (prop.offsetY + baseY);
            }
            else {
                // Rotates by prop.Radians, then scales each axis and shifts by the offset.
                // Example: base (1, 0), a quarter turn, scale 2 and offset (0.1, 0) give screen
                // (0.1, 2). Freeform props are only shifted.
                var rotX = baseX * Math.Cos(prop.Radians) - baseY * Math.Sin(prop.Radians);
                var rotY = baseY * Math.Cos(prop.Radians) + baseX * Math.Sin(prop.Radians);
                ScreenX = (float) (prop.offsetX + prop.ScaleX * rotX);
                ScreenY = (float) (prop.offsetY + prop.ScaleY * rotY);
            }
        }
    }

    public class PropNodeClass {
        public readonly List<ScreenPoint> ScreenCoords = new List<ScreenPoint>();

        public PropNodeClass(int StringNumber, int ChanCount, int x, int y) {
            StringNum = StringNumber;
            Channels = new ChannelStruct[ChanCount];
            BufferX = x;
            BufferY = y;
        }

        public int ChannelCount => Channels?.Length ?? 0;

        public int BufferX { get; set; }

        public int BufferY { get; set; }

        public ChannelStruct[] Channels { get; private set; }
        public int StringNum { get; private set; }

        public float nodeBoundaryLeft { get; private set; }
        public float nodeBoundaryRight { get; private set; }
        public float nodeBoundaryBottom { get; private set; }
        public float nodeBoundaryTop { get; private set; }

        public void AppendScreenCoord(float x, float y, float brightness = 1F) {
            ScreenCoords.Add(new ScreenPoint(x, y, brightness));
        }

        /// <summary>
        /// Call this after the prop's offset, angle or scale change, because the bounding box is
        /// built from the refreshed points. A node without points gets the box -1 to 1.
        /// </summary>
        public void UpdateScreenCoordinates(PropClass prop) {
            if (ScreenCoords.Count == 0) {
                nodeBoundaryLeft = -1.0f;
                nodeBoundaryRight = 1.0f;
                nodeBoundaryBottom = -1.0f;
                nodeBoundaryTop = 1.0f;
                return;
            }

            nodeBoundaryLeft = float.MaxValue;
            nodeBoundaryRight = float.MinValue;
            nodeBoundaryBottom = float.MaxValue;
            nodeBoundaryTop = float.MinValue;
            foreach (var point in ScreenCoords) {
                point.UpdateScreenCoordinates(prop);
                nodeBoundaryLeft = Math.Min(nodeBoundaryLeft, point.ScreenX);
                nodeBoundaryRight = Math.Max(nodeBoundaryRight, point.ScreenX);
                nodeBoundaryBottom = Math.Min(nodeBoundaryBottom, point.ScreenY);
                nodeBoundaryTop = Math.Max(nodeBoundaryTop, point.ScreenY);
            }
        }

        /// <summary>
        /// Indexing the array reaches the stored struct itself, so these writes change it in place.
        /// idx must be below the count given at construction, and circuit is narrowed to short.
        /// </summary>
        public void SetChannel(int idx, LORDeviceType devtype, int netnum, byte unitnum, int circuit) {
            Channels[idx].devtype = devtype;
            Channels[idx].netnum = netnum;
            Channels[idx].unitnum = unitnum;
            Channels[idx].circuit = (short) circuit;
        }
    }
}

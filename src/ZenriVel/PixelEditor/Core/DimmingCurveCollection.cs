/*
 * Dimming curves by name: each maps an intensity 0..255 to the value sent to the light.
 */
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Core
{
    public static class DimmingCurveCollection
    {
        public const string DefaultCurveName = "Linear";
        public static readonly byte[] LinearCurve = MakeCurve(v => v);
        private static readonly Dictionary<string, byte[]> curves = new Dictionary<string, byte[]>
        {
            { DefaultCurveName, LinearCurve },
            { "Square", MakeCurve(v => v * v / 255) },
        };

        private static byte[] MakeCurve(System.Func<int, int> f)
        {
            var curve = new byte[256];
            for (int v = 0; v < curve.Length; v++)
                curve[v] = (byte)f(v);
            return curve;
        }

        /// <summary>
        /// An unknown name gives the linear curve.
        /// </summary>
        public static byte[] GetCurve(string name)
        {
            byte[] curve;
            return name != null && curves.TryGetValue(name, out curve) ? curve : LinearCurve;
        }
    }
}

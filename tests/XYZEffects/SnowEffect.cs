// A plug-in effect in an assembly of its own, loaded by the tests from a folder of its own.
using System.Drawing;
using ZenriVel.PixelEditor.Effects;

namespace XYZEffects
{
    public class SnowEffect : EffectBaseClass
    {
        public override void Render()
        {
            for (int x = 0; x < buffer.width; x++)
                for (int y = 0; y < buffer.height; y++)
                    buffer.SetColor(x, y, Color.White);
        }

        public override string Parms2String() => string.Empty;

        public override void String2Parms(string parms)
        {
        }

        public override void ResetParms()
        {
        }
    }
}

/*
 * Mixes the output of two effect generators into one color per pixel of a prop. Assigning a prop
 * hooks its update event. The two generators' buffers and the sparkle state are then sized to the
 * prop's width and height. Each DoTick advances the brightness phase and renders both generators
 * at the same tick, and GetMixedColor then reads both buffers. It combines them by a wipe or a
 * ColorUtils mix, adds sparkles and applies the brightness mode. Settings round-trip through a '|'
 * separated string, and LoadXlights3Parms maps another editor's parameter list onto the same
 * settings. Prop changes and ticking are serialised by locking the instance.
 */
using ZenriVel.DotNetShared;
using ZenriVel.PixelEditor.Effects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ZenriVel.PixelEditor.Core
{
    //this class connects the two rgbEffectsClass instances together and mixes them for display

    public class rgbEffectsMixClass : IPropPlayback, IDisposable
    {
        private int m_MixPercent;           //how far from EffectGenerator[0] to EffectGenerator[1]
        private MixBrightnessMode m_BrightnessMode;
        /// <summary>
        /// Scale for BrightnessModeValue: manual mode darkens by value/20, so 20 means undimmed,
        /// and full mode stores this value.
        /// </summary>
        private const int BrightnessModeValueMax = 20;
        private IPropOrGroup m_prop;

        //this range of values is set by props [0..100]
        private IntRange m_Sparkle = new IntRange(0, 100);          //spark frequency

        /// <summary>
        /// Always exactly two generators; index 0 alone supplies the wipe geometry, ExpectedTicks,
        /// the sparkle time ratio and the duration in ShortName.
        /// </summary>
        public readonly rgbEffectsClass[] EffectGenerators = new rgbEffectsClass[2] { new rgbEffectsClass(), new rgbEffectsClass() };

        public rgbEffectsMixClass()
        {

        }

        public rgbEffectsMixClass(IPropOrGroup prop)
        {
            // Goes through the property so the update subscription and buffer sizing happen as for
            // a later assignment.
            PropOrGroup = prop;
        }

        public ZenriVel.DotNetShared.MixType MixType { get; set; }
        public int MixPercent
        {
            get
            {
                return m_MixPercent;
            }
            set
            {
                 m_MixPercent = Math.Min(100, Math.Max(0, value));
            }
        }
        public IntRange Sparkle
        {
            get
            {
                return m_Sparkle;
            }
        }
        public MixBrightnessMode BrightnessMode
        {
            get
            {
                return m_BrightnessMode;
            }
            set
            {
                m_BrightnessMode = value;
            }
        }
        public int BrightnessModeValue { get; set; }

        SparkleClass sparkleState = new SparkleClass();


        public IPropOrGroup PropOrGroup
        {
            get
            {
                return m_prop;
            }
            set
            {
                // Unhooks the old prop first so it stops resizing this mixer, resizes for the new
                // prop (0x0 when null), then hooks the new one.
                lock (this)
                {
                    if (m_prop != null)
                    {
                        m_prop.OnUpdate -= m_prop_OnUpdate;
                    }
                    m_prop = value;
                    UpdatePropOrGroup();
                    if (m_prop != null)
                    {
                        m_prop.OnUpdate += m_prop_OnUpdate;
                    }
                }
            }
        }

        private void m_prop_OnUpdate(object sender, EventArgs e)
        {
            lock (this)
            {
                UpdatePropOrGroup();
            }
        }

        /// <summary>
        /// Rebuilds both generator buffers at the prop's current size, carrying each old buffer's
        /// ExpectedTicks over, and restarts the generators. The sparkle state is resized too so its
        /// per-pixel values line up with x and y in GetMixedColor.
        /// </summary>
        private void UpdatePropOrGroup()
        {
            for (int i = 0; i < EffectGenerators.Length; i++)
            {
                //set buffer size
                long etick = EffectGenerators[i].buffer.ExpectedTicks;
                EffectGenerators[i].buffer = new EffectBufferClass(BufferWi, BufferHt);
                EffectGenerators[i].buffer.ExpectedTicks = etick;
                EffectGenerators[i].Restart();
            }
            sparkleState.InitBuffer(BufferWi, BufferHt);
        }

        public int BufferWi
        {
            get
            {
                if (PropOrGroup != null)
                {
                    return PropOrGroup.BufferWi;
                }
                else 
                {
                    return 0;
                }
            }
        }
        public int BufferHt
        {
            get
            {
                if (PropOrGroup != null)
                {
                    return PropOrGroup.BufferHt;
                }
                else
                {
                    return 0;
                }
            }
        }

        public long tick { get; set; }

        /// <summary>
        /// While brightnessState is below this, strobe mode outputs black.
        /// </summary>
        const long strobeLimit = 60;

        /// <summary>
        /// Grows by BrightnessModeValue on each tick; it drives both the strobe phase and the fade
        /// sine.
        /// </summary>
        long brightnessState;

        /// <summary>
        /// Strobe trace with value 20: the states run 20, 40, 60, then 60 wraps to 0 and becomes 20
        /// again, so two dark ticks and one lit tick per cycle. Fade keeps sin(state/50)/2+0.5 in
        /// 0..1; with value 20 one full fade cycle takes about 15.7 ticks.
        /// </summary>
        public void DoTick(int actualtick = -1)
        {
            lock (this)
            {
                if (BrightnessMode == MixBrightnessMode.strobe && brightnessState >= strobeLimit) 
                {
                    brightnessState %= strobeLimit;
                }
  			    brightnessState += (long)BrightnessModeValue;
			    fadeFactor = (float) ((Math.Sin(brightnessState/50.0)/2) + 0.5);

                // A negative argument steps one tick on; otherwise the render jumps to the given
                // tick.
                tick = actualtick < 0 ? tick + 1 : actualtick;
                for (int i = 0; i < EffectGenerators.Length; i++)
                {
                    EffectGenerators[i].Render(tick);
                }
            }
        }

        public void Restart()
        {
            // -1 so the next argumentless DoTick renders tick 0.
            tick = -1;
            for (int i = 0; i < EffectGenerators.Length; i++)
            {
                EffectGenerators[i].Restart();
            }
        }


        public void EffectNone()
        {
            for (int i = 0; i < EffectGenerators.Length; i++)
            {
                // Only generators not already at "none" are restarted with it.
                if (!EffectGenerators[i].IsNone())
                {
                    EffectGenerators[i].StartEffect("none", 0, 0);
                }
            }
        }

        public bool IsNone()
        {
            bool isnone = true;
            for (int i = 0; i < EffectGenerators.Length; i++)
            {
                if (!EffectGenerators[i].IsNone())
                {
                    isnone = false;
                }
            }
            return isnone;
        }

        public int RecommendedThumbnailFrame
        {
            get
            {
                // The later of the two generators' recommended frames.
                return Math.Max(EffectGenerators[0].CurrentEffectObj.RecommendedThumbnailFrame, EffectGenerators[1].CurrentEffectObj.RecommendedThumbnailFrame);
            }
        }
        const char splitchar = '|';

        public string Parms2String()
        {
            // Produces
            // MixType|MixPercent|Sparkle|BrightnessMode|BrightnessModeValue|generator0|generator1.
            // These are the seven fields String2Parms checks for before it reads the brightness
            // settings.
            return string.Format("{0}{1}{2}{1}{3}{1}{4}{1}{5}{1}{6}{1}{7}"
                , MixType, splitchar
                , MixPercent, Sparkle, BrightnessMode, BrightnessModeValue
                , EffectGenerators[0].Parms2String(), EffectGenerators[1].Parms2String()
                );
        }

        internal string Parms2String(string effect1name, string effect1parms, string effect2name, string effect2parms)
        {
            // Same layout, but each generator's part is formatted from the given effect name and
            // parameter string.
            return string.Format("{0}{1}{2}{1}{3}{1}{4}{1}{5}{1}{6}{1}{7}"
                , MixType, splitchar
                , MixPercent, Sparkle, BrightnessMode, BrightnessModeValue
                , EffectGenerators[0].Parms2String(effect1name, effect1parms), EffectGenerators[1].Parms2String(effect2name, effect2parms)
                );
        }

        /// <summary>
        /// An empty string only sets both generators to none and keeps the mix settings. At least
        /// five fields are needed: type, percent, sparkle, and the generator strings as the last
        /// two. Exactly seven fields also carry the brightness settings; any other count falls back
        /// to full brightness. Non-numeric percent or brightness values make Convert.ToInt32 throw.
        /// </summary>
        public void String2Parms(string parmString,long startTick, long endTick)
        {
            if (string.IsNullOrEmpty(parmString))
            {
                EffectNone();
                return;
            }
            string[] parms = parmString.Split(splitchar);
            if (parms.Length >= (6-1))
            {
                MixType tmpmixType;
                // An unparsable mix type keeps the current value.
                if (Enum.TryParse(parms[0], out tmpmixType))
                {
                    MixType = tmpmixType;
                }
                MixPercent = Convert.ToInt32(parms[1]);
                Sparkle.FromString(parms[2]);
                if (parms.Length == 7)
                {
                    MixBrightnessMode tmpMBrightnessModeType;
                    // On failure TryParse yields the enum's default value, and that is assigned
                    // anyway.
                    Enum.TryParse(parms[3], out tmpMBrightnessModeType);
                    BrightnessMode = tmpMBrightnessModeType;
                    BrightnessModeValue = Convert.ToInt32(parms[4]);
                }
                else
                {
                    BrightnessMode = MixBrightnessMode.full;
                    BrightnessModeValue = BrightnessModeValueMax;
                }
                // Taking the last two fields lets both the five-field and seven-field layouts
                // work.
                EffectGenerators[0].String2Parms(parms[parms.Length - 2], startTick, endTick);
                EffectGenerators[1].String2Parms(parms[parms.Length - 1], startTick, endTick);
                // Restarts the strobe and fade phase so a freshly loaded effect begins at full
                // brightness.
                brightnessState = 0;
                fadeFactor = 1;
            }
            else
            {
                throw new Exception("Invalid paramater string");
            }
        }

        public long expectedTicks
        {
            get
            {
                // Duration comes from generator 0 only; 0 when it has no buffer.
                if (EffectGenerators.Length == 0
                    || EffectGenerators[0].buffer == null)
                {
                    return 0;
                }
                return EffectGenerators[0].buffer.ExpectedTicks;
            }
        }

        public string ShortName()
        {
            var ret = EffectGenerators[0].CurrentEffectName + "/" + EffectGenerators[1].CurrentEffectName + "/" + MixType;
            if (EffectGenerators[0].buffer != null) 
            {
                // Integer ticks per second: with a 50 ms timer that is 20, so 100 expected ticks
                // prints "/5.00s".
                var ticksPerSec = 1000 / (int)EffectBaseClass.TimerMilliseconds;
                var seconds = EffectGenerators[0].buffer.ExpectedTicks / (double)ticksPerSec;
                ret += "/" + seconds.ToString("0.00s");
            }

            return ret;
        }
        /// <summary>
        /// Swaps the mix beteween effect1 and effect2
        /// </summary>
        public void SwapEffects()
        {
            // Swaps through the string form, loading both with start tick 0 and end tick 100.
            var parm0 = EffectGenerators[0].Parms2String();
            EffectGenerators[0].String2Parms(EffectGenerators[1].Parms2String(),0,100);
            EffectGenerators[1].String2Parms(parm0,0,100);
            
        }

        /// <summary>
        /// Global cap in 0..1; only the MixChannel overload of GetMixedColor applies it.
        /// </summary>
        float m_Brightness = 1; 
        /// <summary>
        /// Recomputed on every DoTick; 1 leaves colors unchanged in fade mode.
        /// </summary>
        float fadeFactor = 1f;

        //This limits effect brightness "globally" for a given sequence - applies on top of effect color settings. 
        public float Brightness
        {
            get
            {
                return m_Brightness;
            }
            set
            {
                m_Brightness = Math.Max(0f, Math.Min(1f, value));
            }
        }

        public string PropName
        {
            get
            {
                if (PropOrGroup != null)
                {
                    return PropOrGroup.Name;
                }
                else
                {
                    return "NULL Prop";
                }
            }
        }

        /// <summary>
        /// aggregates effects for display
        /// </summary>
        /// <param name="mixIdx"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public Color GetMixedColor(MixChannel mixIdx, int x, int y)
        {
            // Left and right return one generator's raw pixel without sparkles or brightness mode;
            // any other channel gets the full mix. All three are then darkened by Brightness.
            Color cout;
            switch (mixIdx)
            {
                case MixChannel.left:
                    cout = ((rgbArrayClass)EffectGenerators[0].buffer).GetColor(x, y);
                    break;
                case MixChannel.right:
                    cout = ((rgbArrayClass)EffectGenerators[1].buffer).GetColor(x, y);
                    break;
                default:
                    cout = GetMixedColor(x, y, this.MixType, this.MixPercent);
                    break;
            }
            return ColorUtils.Darken(cout, Brightness);
        }

        /// <summary>
        /// Reads the same pixel from both buffers, combines them, adds sparkles, then applies the
        /// brightness mode, without the global Brightness cap.
        /// </summary>
        public Color GetMixedColor(int x, int y, MixType mixType, int mixPercent)
        {

            var c = ((rgbArrayClass)EffectGenerators[0].buffer).GetColor(x, y);
            var c2 = ((rgbArrayClass)EffectGenerators[1].buffer).GetColor(x, y);
            Color cout;
            switch (mixType)
            {

                case MixType.vertical_wipe:
                    // Rows above the offset show generator 0. Example: height 50 and 40 percent
                    // give 50-20=30, so rows 0..29 come from generator 0 and 30..49 from generator
                    // 1. At 0 percent all rows show generator 0; at 100 all show generator 1.
                    int offset = ((rgbArrayClass)EffectGenerators[0].buffer).height - (((rgbArrayClass)EffectGenerators[0].buffer).height * mixPercent / 100);
                    cout = y < offset ? c : c2;
                    break;
                case MixType.horizontal_wipe:
                    // The same split by column: columns left of horz show generator 0.
                    int horz = ((rgbArrayClass)EffectGenerators[0].buffer).width - (((rgbArrayClass)EffectGenerators[0].buffer).width * mixPercent / 100);
                    cout = x < horz ? c : c2;
                    break;
                default:
                    cout = ColorUtils.MixColors(c, c2, mixType, mixPercent);
                    break;
            }

            // The RGB sum runs 0..765; only pixels summing 51..599 can sparkle, so black and
            // near-white pixels are skipped.
            int isw = cout.R + cout.G + cout.B;

            //apply sparkles
            int sparkleMagnitude = Sparkle.GetValue(EffectGenerators[0].buffer.TimeRatio);
            if (sparkleMagnitude > 0 && isw > 50 && isw < 600)
            {
                // Sparkle magnitude 100 gives modulus 10 and magnitude 1 gives 307. A higher
                // magnitude means a shorter cycle and more frequent sparkles. Values 2 to 6 form a
                // ramp: +33, +67, white, +67, +33.
                var sparkvalue = sparkleState.FetchAndIncr(x, y)  % (310-sparkleMagnitude*3);
                if (sparkvalue == 2 || sparkvalue == 6)
                {
                    cout = ColorUtils.Brighten(cout, 33);
                }
                else if (sparkvalue == 3 || sparkvalue == 5)
                {
                    cout = ColorUtils.Brighten(cout, 67);
                }
                else if (sparkvalue == 4)
                {
                    cout = Color.White;
                }
            }
            // Full leaves the color as is. Manual darkens by value/20, so 10 gives 0.5. Strobe
            // blacks out during the dark phase, and fade darkens by fadeFactor.
            switch (BrightnessMode)
            {
                case MixBrightnessMode.manual:
                    cout = ColorUtils.Darken(cout, ((float)BrightnessModeValue) / BrightnessModeValueMax);
                    break;
                case MixBrightnessMode.strobe:
                      if (brightnessState < strobeLimit) 
                      {
                         cout = Color.Black;
                      }
                      break;
                case MixBrightnessMode.fade_in_and_out:
                      cout = ColorUtils.Darken(cout, fadeFactor);
                      break;
            }
            return cout;
        }

        /// <summary>
        /// Keeps entries starting with the prefix, strips it, and splits at the first '='.
        /// "ID_SLIDER_Brightness=80" with prefix "ID_" becomes key "SLIDER_Brightness", value "80".
        /// Entries without '=' are skipped, and a repeated key makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string> XlightsParms2Dic(string prefix,string[] parms)
        {
            var selectAfter = parms.Where(s => s.StartsWith(prefix)).Select(s => s.Substring(prefix.Length));
            var strings = new Dictionary<string, string>();
            foreach (var s in selectAfter)
            {
                var pos = s.IndexOf('=');
                if (pos >= 0)
                {
                    var key = s.Substring(0, pos);
                    var value = s.Substring(pos + 1);
                    strings.Add(key, value);
                }
            }
            return strings;
        }
        /// <summary>
        /// Load parameters from a .xqsequencexe in Xlights format
        /// </summary>
        /// <param name="parms"></param>
        public void LoadXlights3Parms(string[] parms)
        {
            
            // parms[0] and parms[1] name effect 1 and 2, and each generator also gets its own E1_
            // or E2_ entries; parms[2] names the mix mode.
            for (int ii = 0; ii < 2; ii++)
            {
                string parm1 = parms[ii];
                string eString = "E" + (ii + 1) + "_";
                var strings = XlightsParms2Dic(eString, parms);
                EffectGenerators[ii].LoadXlights3Parms(parm1, strings);
            }
            var id = XlightsParms2Dic("ID_",parms);

            string s;
            // Read before the switch, so fixed modes such as "Effect 1" or "Average" override this
            // percent.
            if (id.TryGetValue("SLIDER_EffectLayerMix",out s))
            {
                MixPercent = Convert.ToInt32(s);
            }
            // Each "1 is ..." or "1 reveals 2" mode swaps the generators first, so it ends with
            // the same slot order as its "2" counterpart. Unknown names blend at the slider's
            // percent.
            switch (parms[2])
            {
                case "Effect 1":
                    MixType = MixType.blend;
                    MixPercent = 0;
                    break;
                case "Effect 2":
                    MixType = MixType.blend;
                    MixPercent = 100;
                    break;
                case "1 is Mask":
                    SwapEffects();
                    MixType = MixType.mask;
                    break;
                case "2 is Mask":
                    MixType = MixType.mask;
                    break;
                case "1 is Unmask":
                    SwapEffects();
                    MixType = MixType.unmask;
                    break;

                case "2 is Unmask":
                    MixType = MixType.unmask;
                    break;
                case "1 reveals 2":
                    SwapEffects();
                    MixType = MixType.unmask;
                    break;
                case "2 reveals 1":
                    MixType = MixType.unmask;
                    break;

                case "Layered":
                    MixType = MixType.layered;

                    break;
                case "Average":
                    MixType = MixType.blend;
                    MixPercent = 50;
                    break;
                case "Bottom-Top":
                    MixType = MixType.vertical_wipe;
                    MixPercent = 50;
                    break;
                case "Left-Right":
                    MixType = MixType.horizontal_wipe;
                    MixPercent = 50;
                    break;
                default:
                    MixType = MixType.blend;
                    break;
            }

            //Raw 200-10 (respectively) --> 200-10/1.9 percent 
            if (id.TryGetValue("SLIDER_SparkleFrequency", out s))
            {

                // Raw 200 maps to 0 and raw 10 to 100; raw 105 gives 95*100/190 = 50 with integer
                // division.
                Sparkle.SetLockedValue((200 - Convert.ToInt32(s)) * 100 / 190);
            }

            if (id.TryGetValue("SLIDER_Brightness", out s))
            {
                // 100 or more is full brightness; below that manual mode uses raw/5, so 60 gives
                // 12, a darken factor of 0.6.
                int brrawval = Convert.ToInt32(s);
                if (brrawval >= 100)
                {
                    BrightnessMode = MixBrightnessMode.full;
                    BrightnessModeValue = BrightnessModeValueMax;
                }
                else 
                {
                    BrightnessMode = MixBrightnessMode.manual;
                    BrightnessModeValue = brrawval / 5;
                }

            }

        }

        public void Dispose()
        {
            // Unhooks the update handler so the prop no longer calls into this mixer.
            if (m_prop != null)
            {
                m_prop.OnUpdate -= m_prop_OnUpdate;
            }
            m_prop = null;
        }
    }
}

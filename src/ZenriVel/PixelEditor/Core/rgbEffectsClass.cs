/*
 * Registers effect types once per process from the effects assembly and any plug-in DLLs, then
 * gives each instance its own object of every registered type. One effect is current at a time:
 * StartEffect picks it by name, falling back to "none", and Render draws it into the buffer that
 * the buffer setter hands to every effect. Settings travel as a colon-separated string of effect
 * name, palette and effect parameters, or are imported from xLights 3 key-value settings.
 * LoadEffectPlugins has to run before any instance is built, since each constructor copies the
 * registry as it stands then and starts "none".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using ZenriVel.PixelEditor.Effects;

namespace ZenriVel.PixelEditor.Core {
    // This class is a collection of all the built-in and plug-in effects
    public class rgbEffectsClass : IDisposable {
        /// <summary>
        /// Shared by all instances; maps display name to effect type and is filled by
        /// LoadEffectPlugins.
        /// </summary>
        private static readonly Dictionary<string, Type> effectTypes = new Dictionary<string, Type>();

        private EffectBufferClass m_buffer;

        // A dictionary from display name to implementation
        // The display name is the type name without "Effect", all lower case
        private readonly Dictionary<string, EffectBaseClass> effects = new Dictionary<string, EffectBaseClass>();

        public rgbEffectsClass() {
            InitEffects(null);
        }

        public rgbEffectsClass(EffectBufferClass newBuffer) {
            InitEffects(newBuffer);
        }

        /// <summary>
        /// Registers each concrete EffectBaseClass subclass under prefix plus its type name with
        /// "Effect" removed, in lower case, so "ColorWashEffect" becomes "colorwash". When two
        /// types map to the same name, the first one registered keeps it.
        /// </summary>
        private static void LoadEffectsFromAssembly(Assembly assembly, string prefix) {
            var newTypes = assembly.GetTypes()
                .Where(type => !type.IsAbstract && type.IsSubclassOf(typeof(EffectBaseClass)));
            foreach (var type in newTypes) {
                var name = prefix + type.Name.Replace("Effect", "").ToLower();
                if (!effectTypes.ContainsKey(name)) {
                    effectTypes.Add(name, type);
                }
            }
        }

        /// <summary>
        /// Built-in effects are registered first, so a plug-in cannot take a built-in name. Any
        /// exception stops loading and its text is returned; types registered before it stay
        /// registered.
        /// </summary>
        public static string LoadEffectPlugins(string pluginPath) {
            var errorString = String.Empty;
            try {
                // Load the effects defined in the effects assembly
                var effectAssembly = Assembly.GetAssembly(typeof(EffectBaseClass));
                LoadEffectsFromAssembly(effectAssembly, string.Empty);
                if (Directory.Exists(pluginPath)) {
                    foreach (var dllName in Directory.GetFiles(pluginPath, "*.dll")) {
                        var otherAssembly = Assembly.LoadFrom(dllName);
                        var assemblyName = otherAssembly.ToString();
                        var prefix = string.Empty;
                        // The prefix keeps the first two characters of the assembly's full name,
                        // then the uppercase letters and digits that follow, up to the first other
                        // character. Example: "ABCEffects, Version=..." gives "ABCE-", so its
                        // SnowEffect is listed as "ABCE-snow".
                        for (var i = 0; i < assemblyName.Length; i++) {
                            if (char.IsUpper(assemblyName[i]) || char.IsDigit(assemblyName[i]) || i < 2) {
                                prefix += assemblyName[i];
                            }
                            else {
                                break;
                            }
                        }

                        prefix += "-";
                        LoadEffectsFromAssembly(otherAssembly, prefix);
                    }
                }
            }
            catch (Exception e) {
                errorString = e.ToString();
            }

            return errorString;
        }

        /// <summary>
        /// Order matters: the effects are created before the buffer is set so the setter can hand
        /// it to each, and the buffer exists before StartEffect uses it. An empty registry, or one
        /// without "none", makes StartEffect throw.
        /// </summary>
        private void InitEffects(EffectBufferClass newBuffer) {
            foreach (var kvp in effectTypes) {
                effects.Add(kvp.Key, (EffectBaseClass) Activator.CreateInstance(kvp.Value));
            }

            buffer = newBuffer;
            StartEffect("none", 0, 0);
        }

        public static string[] GetEffectNames() {
            return effectTypes.Keys.ToArray();
        }

        public EffectBaseClass CurrentEffectObj { get; private set; }

        public string CurrentEffectName { get; private set; }

        public void StartEffect(string newEffectName, long startTick, long endTick) {
            // Compared with the requested name before any fallback, so restarting the same effect
            // passes false to ResetState.
            var bNewEffect = CurrentEffectName != newEffectName;

            EffectBaseClass newEffect;
            if (effects.TryGetValue(newEffectName, out newEffect)) {
                CurrentEffectName = newEffectName;
                CurrentEffectObj = newEffect;
            }
            else {
                // Unknown names fall back to "none".
                CurrentEffectName = "none";
                CurrentEffectObj = effects[CurrentEffectName];
            }

            CurrentEffectObj.ResetState(bNewEffect);
            m_buffer.StartEffect(startTick, endTick);
        }

        public bool IsNone() {
            return CurrentEffectName == "none";
        }

        public event EventHandler BufferChanged;

        public EffectBufferClass buffer {
            get { return m_buffer; }
            set {
                // A null buffer is replaced by a 1 by 1 buffer, so m_buffer is set once the
                // constructor returns.
                m_buffer = value == null ? new EffectBufferClass(1, 1) : value;

                foreach (var effect in effects.Values) {
                    effect.buffer = m_buffer;
                }

                OnBufferChanged(EventArgs.Empty);
            }
        }

        protected virtual void OnBufferChanged(EventArgs e) {
            var handler = BufferChanged;
            handler?.Invoke(this, e);
        }

        public void Render(long absoluteTick) {
            if (m_buffer == null) {
                return;
            }

            m_buffer.AbsoluteTick = absoluteTick;
            CurrentEffectObj.Render();
        }

        public string Parms2String(string effectName, string effectParms) {
            // The format is name:palette:parms. String2Parms reads it back only when splitting
            // gives exactly three parts, so neither the palette text nor the parameter text may
            // contain a colon.
            return effectName + ":" + m_buffer.Palette2String() + ":" + effectParms;
        }

        public string Parms2String() {
            return Parms2String(CurrentEffectName, CurrentEffectObj.Parms2String());
        }

        public void String2Parms(string parmString, long startTick, long endTick) {
            var configs = parmString.Split(':');
            if (configs.Length == 3) {
                StartEffect(configs[0], startTick, endTick);
                m_buffer.String2Palette(configs[1]);
                CurrentEffectObj.String2Parms(configs[2]);
            }
            else {
                throw new Exception("Invalid parameter string");
            }
        }

        public void ResetParms() {
            CurrentEffectObj.ResetParms();
        }

        public void Restart() {
            // Resets the effect as if newly started and rewinds the tick to 0.
            CurrentEffectObj.ResetState(true);
            if (buffer != null) {
                buffer.AbsoluteTick = 0;
            }
        }

        public void LoadXlights3Parms(string effectName, Dictionary<string, string> dicParms) {
            // Ends up holding the last active palette color, or white if no slot is active.
            var firstColor = Color.White;
            for (var i = 1; i <= 6; i++) {
                // All six palette slots are appended, active or not; every key must be present or
                // the dictionary lookup throws.
                var c = ColorTranslator.FromHtml(dicParms["BUTTON_Palette" + i]);
                var active = dicParms["CHECKBOX_Palette" + i] != "0";
                m_buffer.AddPaletteEntry(c, c, active);
                if (active) {
                    firstColor = c;
                }
            }

            switch (effectName) {
                case "None":
                case "Off":
                    StartEffect("none", 0, 0);
                    break;

                case "Bars":
                    StartEffect("bars", 0, 0);
                    break;

                case "Butterfly":
                    StartEffect("butterfly", 0, 0);
                    break;

                case "Color Wash":
                    // A color wash whose only color is black is loaded as no effect.
                    if (m_buffer.ColorCount == 1 && firstColor.R == 0 && firstColor.G == 0 && firstColor.B == 0) {
                        StartEffect("none", 0, 0);
                    }
                    else {
                        StartEffect("colorwash", 0, 0);
                    }

                    break;

                case "Curtain":
                    StartEffect("curtain", 0, 0);
                    break;

                case "Fire":
                    StartEffect("fire", 0, 0);
                    break;

                case "Fireworks":
                    StartEffect("fireworks", 0, 0);
                    break;

                case "Garlands":
                    StartEffect("garland", 0, 0);
                    break;

                case "Meteors":
                    StartEffect("meteors", 0, 0);
                    break;

                case "Pictures":
                    StartEffect("picture", 0, 0);
                    break;

                case "Pinwheel":
                    StartEffect("pinwheel", 0, 0);
                    break;

                case "Snowflakes":
                case "Snowstorm":
                    StartEffect("snowflakes", 0, 0);
                    break;

                case "Spirals":
                    StartEffect("spirals", 0, 0);
                    break;

                case "Text":
                    // Text that counts seconds becomes the countdown effect.
                    if (dicParms["CHOICE_Text_Count1"] == "seconds") {
                        StartEffect("countdown", 0, 0);
                    }
                    else {
                        StartEffect("text", 0, 0);
                    }

                    break;

                // Unlisted xLights effect names fall back to color wash.
                default:
                    StartEffect("colorwash", 0, 0);
                    break;
            }

            CurrentEffectObj.ResetParms();
            CurrentEffectObj.ImportParms("xLights3", dicParms);
        }


        #region IDisposable Members

        /// <summary>
        /// Disposes every effect object and empties the dictionary; the static registry is left as
        /// it is.
        /// </summary>
        public void Dispose() {
            foreach (EffectBaseClass effect in effects.Values) {
                effect.Dispose();
            }

            effects.Clear();
            ((rgbArrayClass) m_buffer).Dispose();
        }

        #endregion
    }
}

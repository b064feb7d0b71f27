/*
 * Base of every effect. An effect draws into the buffer it is given, one tick at a time, and keeps
 * its settings as a parameter string that holds neither ':' nor '|'.
 */
using System;
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Effects
{
    public abstract class EffectBaseClass : IDisposable
    {
        /// <summary>
        /// One tick is 5 centiseconds, 50 ms, so 20 ticks make a second.
        /// </summary>
        public const int TimerCSec = 5;
        public const double TimerMilliseconds = TimerCSec * 10.0;

        public EffectBufferClass buffer { get; set; }

        /// <summary>
        /// The file an effect reads its pictures from, if it has one.
        /// </summary>
        public string Filename { get; set; }

        public virtual int RecommendedThumbnailFrame => 0;

        public abstract void Render();

        public virtual void ResetState(bool newEffect)
        {
        }

        public abstract string Parms2String();

        public abstract void String2Parms(string parms);

        public abstract void ResetParms();

        public virtual void ImportParms(string format, Dictionary<string, string> parms)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public static class EffectFactory
    {
        public static string MovieParms(string filename, bool loop, bool stretch)
        {
            return new MovieEffect { Filename = filename, Loop = loop, Stretch = stretch }.Parms2String();
        }

        public static string NoneParms()
        {
            return new NoneEffect().Parms2String();
        }
    }
}

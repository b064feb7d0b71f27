/*
 * Holds one timed event's end time in centiseconds, its start and end intensity and its effect
 * string. The start time is not stored here; the owning collection keeps it as the list key.
 * WriteXml adds these values as attributes to an element that the caller has already opened and
 * must close.
 */
using System;
using System.Xml;


namespace ZenriVel.PixelEditor.Core
{
   public class SequenceEvent : ICloneable
   {
      public SequenceEvent(int newEndCSec, int newStartIntensity, int newEndIntensity, String newEffect)
      {
         EndCSec = newEndCSec;
         StartIntensity = newStartIntensity;
         EndIntensity = newEndIntensity;
         Effect = newEffect;
      }

      /// <summary>
      /// MemberwiseClone gives a shallow copy, and with only integers and an immutable string the
      /// copy shares nothing that can change.
      /// </summary>
      public Object Clone()
      {
         return MemberwiseClone();
      }

      public Int32 EndCSec { get; private set; }
      public Int32 StartIntensity { get; private set; }
      public Int32 EndIntensity { get; private set; }
      public String Effect { get; private set; }

      /// <summary>
      /// Writes attributes only, so the caller must have started the element and must end it;
      /// SeqEventCollectionPE.WriteXml does this and adds startCentisecond itself.
      /// </summary>
      public void WriteXml(XmlWriter writer)
      {
         writer.WriteAttributeString("endCentisecond", EndCSec.ToString());
         writer.WriteAttributeString("startIntensity", StartIntensity.ToString());
         writer.WriteAttributeString("endIntensity", EndIntensity.ToString());
         writer.WriteAttributeString("pixelEffect", Effect);
      }

      public void ReadXml(XmlReader reader)
      {
      }
   }
}

/*
 * Defines the contracts shared by the pixel editor's GUI, playback and undo code, plus the
 * enumerations passed between them. An IPropOrGroup describes one prop or group: its channels,
 * pixel buffer size, boundaries and sub-props, with an OnUpdate event and a LastInitTime stamp. An
 * IPropPlayback is bound to one IPropOrGroup, is advanced by DoTick and answers per-pixel colors
 * through GetMixedColor for a MixChannel. Undo and redo use IUndoRedoRecord objects and the
 * generic UndoRedoOperation delegate. Most enums here use implicit numbering, so their first
 * member is the default value and reordering members changes their numbers.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Core
{
    public interface IPropOrGroup
    {
        string id { get; }
        string Name { get; }
        PropSequenceMethod SequenceMethod { get; }
        PropGroupArrangement Arrangement { get; }

        int BufferHt { get; }
        int BufferWi { get; }

        /// <summary>
        /// GUI uses this to get the name of the device/chan/string
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        string ChannelString(int index);

        /// <summary>
        /// This is a method rather than a property, so an implementation may compute the count on
        /// each call.
        /// </summary>
        int TotalChannels();

        List<PropClass> GetPropList();

        int PropCount { get; }

        /// <summary>
        /// The four boundaries pair into spans; for example, left 10 and right 50 give a horizontal
        /// span of 40.
        /// </summary>
        float propBoundaryLeft { get; }
        float propBoundaryRight { get; }
        float propBoundaryBottom { get; }
        float propBoundaryTop { get; }

        /// <summary>
        /// The only settable member of this interface; every other property is read-only.
        /// </summary>
        int EffectBulbSize { get; set; }


        /// <summary>
        /// When was this last initialized (like after Hardware Setup changes).
        /// Clients watching it can recognize when they're looking at a change
        /// rather than the same thing as last time and gracefully reinitialize
        /// and clear out any old data.
        /// </summary>
        DateTime LastInitTime { get; }

        /// <summary>
        /// A plain EventHandler carries no data about what changed, so handlers must read the
        /// members again.
        /// </summary>
        event EventHandler OnUpdate;
    }

    /// <summary>
    /// PropOrGroup has no setter, so the bound prop or group is read-only here.
    /// </summary>
    public interface IPropPlayback
    {
        IPropOrGroup PropOrGroup { get; }

        /// <summary>
        /// Returns the color of pixel (x, y) for one MixChannel: left or right for a channel of the
        /// pair, or combined for the dimmer applied to both.
        /// </summary>
        Color GetMixedColor(MixChannel mixIdx, int x, int y);

        /// <summary>
        /// Do playback and optionally raise the PixelUpdate event with the resulting pixel colors.
        /// This can return at any time that we can pick up where we left off (like with a UI timer
        /// or video frame callback).
        /// </summary>
        /// <param name="actualtick">If not from a timer, AudibleTickLength will not 
        ///                          be accurate and instead playback will be driven by the actual
        ///                          amount of time that has passed using the millisecond amount
        ///                          given here.
        ///                        
        ///                          Ticking can also be more natural (faster and slower)
        ///                          to correspond with the audio when on external change.
        ///                          </param>
        void DoTick(int actualtick = -1);
    }

    /// <summary>
    /// Execute takes no arguments, so each record must hold everything its action needs.
    /// </summary>
    public interface IUndoRedoRecord
    {
        void Execute();
        string Name { get; }
    }

    /// <summary>
    /// Members are implicitly numbered 0 to 3, and unknown is the default, so an unset field reads
    /// as unknown.
    /// </summary>
    public enum IntensityDataStateEnum
    {
        unknown, /*** We could still be calculating the answer ***/
        calculating, /*** We're in the process of calculating the answer. ***/
        ready,  /*** We successfully calculated the answer ***/
        error/***    We tried to calculate the answer, but it failed ***/
    }

    /// <summary>
    /// These are the types of devices from_GetDeviceType.
    /// These are specific enough that we know how to address things by channel.
    /// Each device usually has one sequence associated with it.
    /// </summary>
    public enum LORDeviceType
    {
        /// <summary>
        /// Mirrors enumDeviceType in belmevan.cs value for value, with names that drop the
        /// DEVICE_TYPE_ prefix.
        /// </summary>
        None = 0,
        LOR = 1,
        DIGITAL_IO = 2,
        X10 = 3,
        DASHER = 4,
        BSOFT_DIGITAL_IO = 5,
        SEQUENCE = 6,
        DMX = 7,
        OLD_LOR = 8
    }

    /// <summary>
    /// This controls which brightness mode a Mix will use.
    ///  
    /// Strobe requires StrobeDuty in the Mix.
    /// Fade_in_and_out uses Transition in the Mix.
    /// </summary>
    public enum MixBrightnessMode
    {
        /// <summary>
        /// full is 0, so default(MixBrightnessMode) is full.
        /// </summary>
        full = 0,
        manual = 1,
        strobe = 2,
        fade_in_and_out = 3,
    }

    /// <summary>
    /// This defines a way to refer to the two channels in a pair by a local constant
    /// </summary>
    public enum MixChannel
    {
        /// <summary>
        /// left and right are 0 and 1, the two members of the pair, while combined sits past them
        /// at 2.
        /// </summary>
        left = 0,
        right = 1,

        /// <summary>
        /// combined dimmer applied to the inputs
        /// </summary>
        combined = 2
    }

    /// <summary>
    /// This indicates the type of group of props (like a string).  
    /// This is for guiding group creation in the GUI and how subprops are shown relative to one another.
    /// Version 2019.13+.
    /// </summary>
    public enum PropGroupArrangement
    {
        /// <summary>
        /// none is the last member (4), not 0, so default(PropGroupArrangement) is Horizontal.
        /// Adding a member before none shifts its number.
        /// </summary>
        Horizontal, Vertical, Preview, 

        /// <summary>
        /// Version 2020.47+.  Used for Models that contain subModels.
        /// </summary>
        Nested,

        none
    }

    /// <summary>
    /// This describes how a prop is put together.  These match with the timing grid data so that we can 
    /// light things up the same as formula cells. Version 2019.43+.
    /// </summary>
    public enum PropLineType
    {
        /// <summary>
        /// plug plus line from outlet to joint plus polygon from joint
        /// </summary>
        Closed, 

        /// <summary>
        /// line from outlet to joint to end
        /// </summary>
        Connected,          

        /// <summary>
        /// line from outlet to joint and a second line from same joint point to end
        /// </summary>
        Unconnected,        

        /// <summary>
        /// no line but points corresponding to light bulbs
        /// </summary>
        Points,             
    }

    /// <summary>
    /// PixelEditor is 0 and so the default.
    /// </summary>
    public enum PropSequenceMethod
    {
        PixelEditor, Traditional
    }

    // these are define in Timing Grid spec and should match channel shapes
    public enum PropShapeType 
    { 
        Predefined, Custom
    }

    public enum PropStringType
    {
        /// <summary>
        /// Traditional is 0 and so the default.
        /// </summary>
        Traditional,     // traditional type of string (or group) of props over channels with color mapping
        RGB,             // RGB type of string (or group) of props over 3 channels
        DumbRGB          // RGB type of string where the pixel editor doesn't have unique control of the color
    }

    /// <summary>
    /// This is how the channels are arranged in some hardware.  We need this so that we can give
    /// the channel names in case the user deletes, say, the green channel of a channel_per_color controller,
    /// to prop, that would normally be referenced as green, would be smarter.  With that knowledge, it should be
    /// green_1, blue_2, etc for the two channel_per_color types.
    /// </summary>
    public enum PropTraditionalType
    {
        Channel_per_color,      // This is for controllers with a max of 24 channels (lor16ch), where groups of 4 are red, green, blue and white or yellow
        Multicolor_string_1_ch, // This is for color strings that only have 1 channel.  Unusual field configuration.
        Strobe_string_1_ch,     // This is for white strobe strings which only have 1 channel and they're unusual
        Blend
    }


    /// <summary>
    /// Generic callback for one undo or redo step. T is the type of the data captured for that
    /// step, so each operation can carry its own kind of data.
    /// </summary>
    public delegate void UndoRedoOperation<T>(T undoData);
}

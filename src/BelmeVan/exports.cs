/*
 * Declares two COM interfaces with fixed GUIDs and IUnknown-based layouts, through which managed
 * code reads and edits a tree of channel groups and channels held by native code. IChannelGroup is
 * the tree node. It reports its type, name and child count, returns a child by index, and creates
 * new plain or RGB channels. IChannel extends it with the physical settings of a single channel
 * and its list of effect events.
 */
using System;
using System.Runtime.InteropServices;

namespace BelmeVan
{
    // Internal Type: BelmeVan.IChannel
    [ComImport()]
    [Guid("66c1d9c7-df23-4e29-a987-77927794c635")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier()]
    public interface IChannel : IChannelGroup
    {
        /// <summary>
        /// Takes a span given as start and end centiseconds, start and end intensities, start and
        /// end snapshots, and the plane the effect applies to.
        /// </summary>
        void ApplyEffect([In()] enumEffectType EffectType, [In()][MarshalAs(UnmanagedType.Interface)] ChannelGroupNodeSnapshot startSnapshot, [In()][MarshalAs(UnmanagedType.Interface)] ChannelGroupNodeSnapshot endSnapshot, [In()] int startCentisecond, [In()] int endCentisecond, [In()] int StartIntensity, [In()] int EndIntensity, [In()] bitEffectPlane plane);
        
        /// <summary>
        /// Redeclared with new so that this interface has its own BStr getter and setter. With
        /// IUnknown interop, calls are dispatched by declaration order, so members must not be
        /// reordered.
        /// </summary>
        new string Name
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        int Circuit
        {
            get;
            [param: In()]
            set;
        }
        
        int Color
        {
            get;
            [param: In()]
            set;
        }
        
        enumDeviceType DeviceType
        {
            get;
            [param: In()]
            set;
        }
        
        int EffectEventCount
        {
            get;
        }
        
        byte Unit
        {
            get;
            [param: In()]
            set;
        }
        
        /// <summary>
        /// Looks up an effect event by a time in centiseconds and returns an int. EffectEvent(int)
        /// and EffectEventCount also address events by an int.
        /// </summary>
        int FindEffectEventIndex([In()] int centisecond);

        [return: MarshalAs(UnmanagedType.Interface)]
        EffectEvent EffectEvent([In()] int index);

        int Network
        {
            get;
            [param: In()]
            set;
        }

        bool PhysicalSettingsAreComplete
        {
            get;
        }

        string DeviceTypeName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
    
    
    // Internal Type: BelmeVan.IChannelGroup
    [ComImport()]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("a04c1160-a099-4368-8269-c48c0c6eddb8")]
    public interface IChannelGroup
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        Channel AddNewChannel();

        [return: MarshalAs(UnmanagedType.Interface)]
        RGBChannel AddNewRGBChannel();

        [return: MarshalAs(UnmanagedType.Interface)]
        IChannelGroup channelGroup([In()] int index);

        int ChannelGroupCount
        {
            get;
        }
        
        enumChannelGroupType ChannelGroupType
        {
            get;
        }
        
        string Name
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}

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
        /// Start and end are given in centiseconds, so 1 s is 100.
        /// </summary>
        void ApplyEffect([In()] enumEffectType EffectType, [In()][MarshalAs(UnmanagedType.Interface)] ChannelGroupNodeSnapshot startSnapshot, [In()][MarshalAs(UnmanagedType.Interface)] ChannelGroupNodeSnapshot endSnapshot, [In()] int startCentisecond, [In()] int endCentisecond, [In()] int StartIntensity, [In()] int EndIntensity, [In()] bitEffectPlane plane);
        
        /// <summary>
        /// "new" hides the base Name so the COM vtable slot for this interface is declared again in
        /// its own order. The member order must match the COM layout.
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
        /// <summary>
        /// Members must stay in this order, because COM calls them by vtable position.
        /// </summary>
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
    
    
    // Internal Type: BelmeVan.ITimingGrid
    [ComImport()]
    [Guid("858c65b3-cb6f-4d1a-9ed3-91baefd91edc")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier()]
    public interface ITimingGrid
    {
        void AddTiming([In()] int centisecond, [In()] int snapCentiseconds, [In()] int centisecondLimit);

        /// <summary>
        /// The indexer is exposed under the name TimingCount, and it takes a centisecond limit
        /// rather than an index.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("TimingCount")]
        int this[[In()] int centisecondLimit]
        {
            get;
        }

        void DeleteTimingAtIndex([In()] int index, [In()] int centisecondLimit);

        int endCentisecond([In()] int index, [In()] int centisecondLimit);

        int startCentisecond([In()] int index, [In()] int centisecondLimit);
        
        int FindClosestTimingIndex([In()] int centisecond, [In()] int centisecondLimit);

        int FindTimingIndex([In()] int centisecond, [In()] int centisecondLimit);
        
        bool CanInsertTiming
        {
            get;
        }
        
        bool CanDeleteTiming
        {
            get;
        }
        
        bool IsFixed
        {
            get;
        }
        
        bool CanDragTiming
        {
            get;
        }
        
        void DragTiming([In()] int index, [In()] int centisecond, [In()] int centisecondLimit);
    }
    
    
    // Internal Type: BelmeVan.ITrack
    [ComImport()]
    [Guid("15df8c6c-499d-4959-ae8c-9d755d2338ba")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ITrack : IChannelGroup
    {
        /// <summary>
        /// Redeclared with "new" so it has its own slot in this interface's vtable.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        new Channel AddNewChannel();

        [return: MarshalAs(UnmanagedType.Interface)]
        ChannelGroupList AddNewChannelGroupList();

        int TotalCentiseconds
        {
            get;
            [param: In()]
            set;
        }
        
        TimingGrid TimingGrid
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [param: In()]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }
    }
    
    
    // Internal Type: BelmeVan.bitEffectPlane
    [TypeIdentifier("0e076583-6b5c-4c7b-83c8-5439e903a804", "BelmeVan.bitEffectPlane")]
    public enum bitEffectPlane
    {
        
        /// <summary>
        /// These are bit flags: BOTH is FOREGROUND and BACKGROUND combined.
        /// </summary>
        EFFECT_PLANE_FOREGROUND = 1,
        
        EFFECT_PLANE_BACKGROUND = 2,
        
        EFFECT_PLANE_NONE = 0,
        
        EFFECT_PLANE_BOTH = 3,
        
    }
    
    
    // Internal Type: BelmeVan.enumChannelGroupType
    [TypeIdentifier("0e076583-6b5c-4c7b-83c8-5439e903a804", "BelmeVan.enumChannelGroupType")]
    public enum enumChannelGroupType
    {
        
        CHANNEL_GROUP_TYPE_CHANNEL = 0,
        
        CHANNEL_GROUP_TYPE_TRACK = 1,
        
        CHANNEL_GROUP_TYPE_CHANNEL_LIST = 2,
        
        CHANNEL_GROUP_TYPE_RGB_CHANNEL = 3,
        
        CHANNEL_GROUP_TYPE_CHANNEL_GROUP_LIST = 4,
        
        CHANNEL_GROUP_TYPE_COSMIC_COLOR_DEVICE = 5,
        
    }
    
    
    // Internal Type: BelmeVan.enumDeviceType
    [TypeIdentifier("0e076583-6b5c-4c7b-83c8-5439e903a804", "BelmeVan.enumDeviceType")]
    public enum enumDeviceType
    {
        
        DEVICE_TYPE_NONE = 0,
        
        DEVICE_TYPE_LOR = 1,
        
        DEVICE_TYPE_DIGITAL_IO = 2,
        
        DEVICE_TYPE_X10 = 3,
        
        DEVICE_TYPE_DASHER = 4,
        
        DEVICE_TYPE_BSOFT_DIGITAL_IO = 5,
        
        DEVICE_TYPE_SEQUENCE = 6,
        
        /// <summary>
        /// 7 matches the DMX case in the importer's channel device-type switch.
        /// </summary>
        DEVICE_TYPE_DMX_UNIVERSE = 7,
        
    }
    
    
    // Internal Type: BelmeVan.enumEffectType
    [TypeIdentifier("0e076583-6b5c-4c7b-83c8-5439e903a804", "BelmeVan.enumEffectType")]
    public enum enumEffectType
    {
        
        EFFECT_TYPE_INTENSITY = 0,
        
        EFFECT_TYPE_SHIMMER = 1,
        
        EFFECT_TYPE_TWINKLE = 2,
        
        EFFECT_TYPE_DMX_INTENSITY = 3,
        
    }
}

/*
 * Declares the managed views of the sequencing component's COM timing-grid and track objects,
 * along with four enumerations the component shares. They are embedded interop types, matched by
 * GUID or by scope and name instead of through a referenced interop assembly. An ITrack exposes
 * its length in centiseconds and its TimingGrid, and adds channels or channel group lists.
 * ITimingGrid adds, deletes, finds and drags timings, and each of its methods and its count
 * indexer takes a centisecond limit. No state is kept on the managed side: every interface member
 * is forwarded to the COM object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BelmeVan
{
    /// <summary>
    /// TypeIdentifier with ComImport makes the runtime treat this interface as equivalent to the
    /// component's own through its GUID. A dual interface is also called through its vtable, so the
    /// GUID, member order and signatures must stay exactly as they are.
    /// </summary>
    [TypeIdentifier]
    [ComImport]
    [Guid("858C65B3-CB6F-4D1A-9ED3-91BAEFD91EDC")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITimingGrid
    {
        /// <summary>
        /// Runtime-implemented, so the body is a COM call and a failing HRESULT comes back as an
        /// exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddTiming([In] int centisecond, [In] int snapCentiseconds, [In] int centisecondLimit);

        /// <summary>
        /// IndexerName publishes this indexer as the TimingCount property, so C# reads the count as
        /// grid[limit] while COM sees TimingCount taking the limit.
        /// </summary>
        [IndexerName("TimingCount")]
        [DispId(1610678274)]
        int this[[In] int centisecondLimit]
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DeleteTimingAtIndex([In] int index, [In] int centisecondLimit);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int endCentisecond([In] int index, [In] int centisecondLimit);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int startCentisecond([In] int index, [In] int centisecondLimit);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int FindClosestTimingIndex([In] int centisecond, [In] int centisecondLimit);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        int FindTimingIndex([In] int centisecond, [In] int centisecondLimit);

        /// <summary>
        /// This flag and the three below have getters only, so they can be read but not set through
        /// this interface.
        /// </summary>
        [DispId(1610678290)]
        bool CanInsertTiming
        {
            [DispId(1610678290)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        [DispId(1610678292)]
        bool CanDeleteTiming
        {
            [DispId(1610678292)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        [DispId(1610678295)]
        bool IsFixed
        {
            [DispId(1610678295)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        [DispId(1610678297)]
        bool CanDragTiming
        {
            [DispId(1610678297)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DragTiming([In] int index, [In] int centisecond, [In] int centisecondLimit);
    }

    /// <summary>
    /// Inherits IChannelGroup, whose members come before these in the dual vtable.
    /// </summary>
    [TypeIdentifier]
    [ComImport]
    [Guid("15DF8C6C-499D-4959-AE8C-9D755D2338BA")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITrack : IChannelGroup
    {
        /// <summary>
        /// Both Add methods return the new object marshalled as a COM interface pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Channel AddNewChannel();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ChannelGroupList AddNewChannelGroupList();

        /// <summary>
        /// Readable and writable. Times in these bindings are integer centiseconds, so 1.5 seconds
        /// is 150.
        /// </summary>
        [DispId(1610743809)]
        int TotalCentiseconds
        {
            [DispId(1610743809)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            get;

            [DispId(1610743809)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [param: In]
            set;
        }

        /// <summary>
        /// The setter passes the grid in as an interface pointer.
        /// </summary>
        [DispId(1610743828)]
        TimingGrid TimingGrid
        {
            [DispId(1610743828)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;

            [DispId(1610743828)]
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [param: In]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }
    }

    /// <summary>
    /// Values combine as bits: BOTH = 3 is FOREGROUND (1) | BACKGROUND (2), and NONE = 0 has no bit
    /// set. Members are written out of numeric order, so go by the values.
    /// </summary>
    [TypeIdentifier("0e076583-6b5c-4c7b-83c8-5439e903a804", "BelmeVan.bitEffectPlane")]
    public enum bitEffectPlane
    {
        EFFECT_PLANE_FOREGROUND = 1,
        EFFECT_PLANE_BACKGROUND = 2,
        EFFECT_PLANE_NONE = 0,
        EFFECT_PLANE_BOTH = 3
    }

    [TypeIdentifier("0e076583-6b5c-4c7b-83c8-5439e903a804", "BelmeVan.enumChannelGroupType")]
    public enum enumChannelGroupType
    {
        CHANNEL_GROUP_TYPE_CHANNEL = 0,
        CHANNEL_GROUP_TYPE_TRACK = 1,
        CHANNEL_GROUP_TYPE_CHANNEL_LIST = 2,
        CHANNEL_GROUP_TYPE_RGB_CHANNEL = 3,
        CHANNEL_GROUP_TYPE_CHANNEL_GROUP_LIST = 4,
        CHANNEL_GROUP_TYPE_COSMIC_COLOR_DEVICE = 5
    }

    /// <summary>
    /// Same numbers as LORDeviceType in CoreTypes.cs, so a cast through int converts between them;
    /// for example, DEVICE_TYPE_DMX_UNIVERSE (7) becomes DMX.
    /// </summary>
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
        DEVICE_TYPE_DMX_UNIVERSE = 7
    }

    [TypeIdentifier("0e076583-6b5c-4c7b-83c8-5439e903a804", "BelmeVan.enumEffectType")]
    public enum enumEffectType
    {
        EFFECT_TYPE_INTENSITY = 0,
        EFFECT_TYPE_SHIMMER = 1,
        EFFECT_TYPE_TWINKLE = 2,
        EFFECT_TYPE_DMX_INTENSITY = 3,
    }
}

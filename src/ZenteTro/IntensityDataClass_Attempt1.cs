using System;

namespace ZenteTro
{
    /// <summary>
    /// This class provides a structure that can contain the intensity data for a prop/group that should
    /// allow for relatively efficient playback of entire sequence by PropPlayback().
    /// 
    /// The benefit of this class is that it has one byte of memory for each power unit for each tick 
    /// that a sequence is played back. The value in the byte is the intensity where 0 is off and
    /// 255 is full intensity. The total size of the array is the number of ticks times the total
    /// number of channels in the prop/group (sum of the power units assigned to each channel node
    /// in the prop/group). 
    /// 
    /// This structure will be fast for PropPlayback() because each play mode can just set one byte
    /// per play mode, regardless of how complex it is. The way prop playback works, the prop playback
    /// method iterates each channel node, then calls each each channel node's playback method to
    /// update all of the channels in the node, then each channel node's playback method calls one of
    /// several different play mode classes. Each play mode class reads the intensity in the matrix to 
    /// know what intensity will be when channels are set. When multiple channel nodes are assigned to
    /// the same channel, the channel node made for the highest intensity is set in the matrix. Then, 
    /// to make multi-channel devices work, the playback method does not set channel #2 until channel
    /// #1 is updated, and then it reuses the matrix to know the intensity for display.
    /// 
    /// </summary>
    public class IntensityDataClass_Attempt1
    {
        /// <summary>
        /// Indexed [tick, channel]; for example 1000 ticks and 48 channels take 48000 bytes.
        /// </summary>
        byte[,] IntensityData;

        /// <summary>
        /// This function is called to initialize or clear the "matrix" of intesity data. The "matrix"
        /// is of size NumTicks x NumChannels. The ticks are the ticks of of the roll up. The channels are
        /// number from 0 to NumChannels-1, and the channels are based on physical output hardware.
        /// 
        /// Each channel node only knows the mapping between the channel node and channel assignments. The
        /// channel nodes need to be converted to a channel array using GetPropList(). Then each channel node
        /// need to be converted to an array index using the ChannelStartIndex value assigned to each node
        /// when GetPropList() is called. Finally, each channel node needs to loop through each output 
        /// channel assigned to the node. When the channel nodes are iterated in order by channel, the channel
        /// nodes that use the highest power units will be iterated (are assigned) last. By doing one channel
        /// at a time when setting the values, a class that uses this matrix does not need to try to figure
        /// out which channels will be assigned from the matrix.
        /// 
        /// See comments for DoTick() for more information.
        /// </summary>
        /// <param name="totalTicks"></param>
        /// <param name="PropOrGroup"></param>
        public void Clear(int totalTicks, IPropOrGroup PropOrGroup)
        {
            int totalChannels = PropOrGroup.TotalChannels();
            // The array is reused only when both dimensions match; otherwise it is reallocated,
            // which also zeroes it.
            if ((IntensityData != null) && 
                (totalTicks == IntensityData.GetLength(0)) &&
                (totalChannels == IntensityData.GetLength(1)))
            {
                // Array.Clear over Length zeroes every element of both dimensions.
                Array.Clear(IntensityData, 0, IntensityData.Length);
            }
            else
            {
                IntensityData = new byte[totalTicks, totalChannels];
            }
        }

        /// <summary>
        /// Dimension 0 of the array, or 0 before the first Clear.
        /// </summary>
        public int TotalTicks
        {
            get
            {
                if (IntensityData != null)
                    return IntensityData.GetLength(0);
                else
                    return 0;
            }
        }

        /// <summary>
        /// Returns 0 before the first Clear; out-of-range indexes throw.
        /// </summary>
        public byte GetIntensity(int tick, int channel)
        {
            if (IntensityData != null)
                return IntensityData[tick, channel];
            else
                return 0;
        }

        /// <summary>
        /// Ignored before the first Clear; out-of-range indexes throw.
        /// </summary>
        public void SetIntensity(int tick, int channel, byte value)
        {
            if (IntensityData != null)
                IntensityData[tick, channel] = value;
        }

    }
}

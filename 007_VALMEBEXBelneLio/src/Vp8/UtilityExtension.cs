namespace VALMEBEX.BelneLio.Vp8
{
    /// <summary>
    /// Extension methods of the Vp8.Utility class.
    /// </summary>
    public static class UtilityExtension
    {
        /// <summary>
        /// Determines if there is an allowable gap between the last packet in the packet queue 
        /// and the new packet. If true, the queue can be forced into a flushed state.
        /// </summary>
        /// <param name="fragment">The VP8 RTP fragment that represents the packet.</param>
        /// <param name="lastFragment">The VP8 RTP fragment that represents the last packet received in the packet queue.</param>
        public static bool IsGapAllowed(this Fragment fragment, Fragment lastFragment)
        {
            // must always be a check on the packet sequence number.
            // a gap in picture ids does not mean the packets are not a part of 
            // the same frame.
            var sequenceNumberDelta = VALMEBEX.BelneLio.Utility.GetRtpSequenceNumberDelta(fragment.RtpSequenceNumber, lastFragment.RtpSequenceNumber);
            // A delta below 2 means no sequence number is missing between the two packets, so
            // there is no gap to allow.
            if (sequenceNumberDelta < 2)
            {
                return false;
            }

            // A gap is never allowed when it hides the start of a base-layer frame (temporal index
            // 0 or below), or when the last base-layer frame is unfinished.
            if ((!fragment.First && fragment.TemporalLayerIndex <= 0) || (!lastFragment.Last && lastFragment.TemporalLayerIndex <= 0))
            {
                return false;
            }

            // check picture id
            if (fragment.PictureId != -1 && lastFragment.PictureId != -1 && Utility.GetPictureIdDelta(fragment.PictureId, lastFragment.PictureId) == 1)
            {
                // xxxxABC    last
                // xxxxAB     fragment

                if (lastFragment.Last && !fragment.First && fragment.TemporalLayerIndex > 0)
                {
                    return true;
                }

                // frame 1ABC  last
                // frame 12    fragment

                if (!lastFragment.Last && fragment.First && lastFragment.TemporalLayerIndex > 0)
                {
                    return true;
                }

                return false;
            }
            // At least two packets are missing here, so only the RTP timestamp can tie the two
            // packets to the same frame.
            if (sequenceNumberDelta > 2)
            {
                if (fragment.RtpTimestamp != lastFragment.RtpTimestamp)
                {
                    // if the rtp sequence numbers are not neighbors, we will need to check to see that they are at least in the 
                    // same rtp timestamps.  there is always one rtp timestamp per frame therefore we can safely do 
                    // the following on a per frame basis.
                    return false;
                }

                // the two packets are in the same rtp timestamp but have an rtp sequence gap.  some packets are missing, and they 
                // are not neighbors.  we will forcibly flush the fragments to the next node, as long as the last fragment is 
                // in a higher temporal layer.  we then hand off responsibility for frame reassembly to the next node and let that node 
                // handle it the best it can.
                return lastFragment.TemporalLayerIndex > 0;
            }

            // xxxxABC    last
            // xxxx12     fragment

            if (lastFragment.Last && fragment.First)
            {
                return false;
            }

            // xxxxABC    last
            // xxxxAB     fragment

            if (lastFragment.Last && !fragment.First && fragment.TemporalLayerIndex > 0)
            {
                return true;
            }

            // frame 1ABC  last
            // frame 12    fragment

            if (!lastFragment.Last && fragment.First && lastFragment.TemporalLayerIndex > 0)
            {
                return true;
            }

            // frame 1    last
            // frame 2    fragment

            if (!lastFragment.Last && !fragment.First && lastFragment.TemporalLayerIndex > 0)
            {
                return true;
            }

            return false;
        }
    }
}

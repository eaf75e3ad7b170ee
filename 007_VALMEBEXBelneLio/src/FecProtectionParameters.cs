/*
 * Holds forward error correction settings, defaulting to rate 15, unequal protection off, one
 * frame, and the random mask type.
 */
using System;

namespace VALMEBEX.BelneLio
{
    public class FecProtectionParameters
    {
        public Int32 Rate { get; set; }
        public Boolean UseUepProtection { get; set; }
        public int MaxFrames { get; set; }
        public FecMaskType MaskType { get; set; }

        public FecProtectionParameters()
        {
            Rate = 15;

            UseUepProtection = false;
            MaxFrames = 1;
            MaskType = FecMaskType.Random;
        }
    }
}

/*
 * Computes the rectangles of one local video view and any number of remote views inside a
 * container of a given size, following a Mode, Direction and Alignment. Each size setting exists
 * as an absolute pixel value and as a fraction of the container, and each setter zeroes its
 * partner so that at most one of the pair is nonzero. CalculateLayout clamps the container size
 * and dispatches to a per-mode builder. The builders combine a single placed frame (block, float
 * or fill) with a grid from CalculateInlineFrames or with aspect-ratio frames, then every frame is
 * flipped in place for the requested origin. The block and float calculators write default
 * fractions back into the preset when a size pair is unset, so that state persists on the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class LayoutPreset : Dynamic
    {
        /// <summary>
        /// Chooses which builder CalculateLayout calls; a value matching none of the five modes
        /// makes CalculateLayout throw.
        /// </summary>
        public virtual LayoutMode Mode { get; set; }

        /// <summary>
        /// In grids, Horizontal fills row by row and Vertical column by column. It also sets the
        /// axis along which float frames stack and the axis along which inline-overflow frames are
        /// laid end to end.
        /// </summary>
        public virtual LayoutDirection Direction { get; set; }

        /// <summary>
        /// Used three ways: to place the block or float frame, to choose which grid cell becomes
        /// the local frame in the inline modes, and to decide which side of the block the remote
        /// area gives up.
        /// </summary>
        public virtual LayoutAlignment Alignment { get; set; }

        /// <summary>
        /// Backing field for the float width fraction; the percent and absolute backing fields are
        /// only ever written through their setters within this class.
        /// </summary>
        private double _FloatWidthPercent;
        /// <summary>
        /// Fraction of the container width used for each float frame. CalculateFloatFrames uses it
        /// only when FloatWidth is 0 and multiplies it by the container width, truncating the
        /// result.
        /// </summary>
        public double FloatWidthPercent
        {
            get
            {
                return _FloatWidthPercent;
            }
            set
            {
                // Values are clamped into 0..1 rather than rejected, so 1.5 is stored as 1 and
                // -0.2 as 0.
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _FloatWidthPercent = value;
                // Zeroing the absolute partner keeps the pair exclusive, so the calculators, which
                // prefer an absolute value above zero, will use this fraction.
                _FloatWidth = 0;
            }
        }

        private double _FloatHeightPercent;
        /// <summary>
        /// Fraction of the container height per float frame, clamped to 0..1, and clears
        /// FloatHeight, mirroring the width fraction.
        /// </summary>
        public double FloatHeightPercent
        {
            get
            {
                return _FloatHeightPercent;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _FloatHeightPercent = value;
                _FloatHeight = 0;
            }
        }

        private double _FloatMarginXPercent;
        /// <summary>
        /// Horizontal gap between the float group and the container edge, as a fraction of the
        /// container width rather than of the frame width. It is clamped and clears FloatMarginX.
        /// </summary>
        public double FloatMarginXPercent
        {
            get
            {
                return _FloatMarginXPercent;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _FloatMarginXPercent = value;
                _FloatMarginX = 0;
            }
        }

        private double _FloatMarginYPercent;
        /// <summary>
        /// Vertical float margin as a fraction of the container height. It is clamped and clears
        /// FloatMarginY.
        /// </summary>
        public double FloatMarginYPercent
        {
            get
            {
                return _FloatMarginYPercent;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _FloatMarginYPercent = value;
                _FloatMarginY = 0;
            }
        }

        private int _FloatWidth;
        /// <summary>
        /// Absolute float frame width in pixels, with no clamping. Assigning any value, including
        /// 0, zeroes FloatWidthPercent, so assigning 0 clears both halves of the pair and lets
        /// CalculateFloatFrames fall back to its 0.25 default.
        /// </summary>
        public int FloatWidth
        {
            get
            {
                return _FloatWidth;
            }
            set
            {
                _FloatWidth = value;
                _FloatWidthPercent = 0;
            }
        }

        private int _FloatHeight;
        /// <summary>
        /// Absolute float frame height; assigning it zeroes FloatHeightPercent in the same way as
        /// FloatWidth.
        /// </summary>
        public int FloatHeight
        {
            get
            {
                return _FloatHeight;
            }
            set
            {
                _FloatHeight = value;
                _FloatHeightPercent = 0;
            }
        }

        private int _FloatMarginX;
        /// <summary>
        /// Absolute horizontal float margin; used by CalculateFloatFrames only when it is above
        /// zero, otherwise the fraction applies.
        /// </summary>
        public int FloatMarginX
        {
            get
            {
                return _FloatMarginX;
            }
            set
            {
                _FloatMarginX = value;
                _FloatMarginXPercent = 0;
            }
        }

        private int _FloatMarginY;
        /// <summary>
        /// Absolute vertical float margin, exclusive with FloatMarginYPercent.
        /// </summary>
        public int FloatMarginY
        {
            get
            {
                return _FloatMarginY;
            }
            set
            {
                _FloatMarginY = value;
                _FloatMarginYPercent = 0;
            }
        }

        private double _BlockWidthPercent;
        /// <summary>
        /// Fraction of the container width taken by the local block frame. It is clamped to 0..1
        /// and clears BlockWidth; CalculateBlockFrame reads it only when BlockWidth is 0.
        /// </summary>
        public double BlockWidthPercent
        {
            get
            {
                return _BlockWidthPercent;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _BlockWidthPercent = value;
                _BlockWidth = 0;
            }
        }

        private double _BlockHeightPercent;
        /// <summary>
        /// Fraction of the container height taken by the local block frame; clamped, and it clears
        /// BlockHeight.
        /// </summary>
        public double BlockHeightPercent
        {
            get
            {
                return _BlockHeightPercent;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _BlockHeightPercent = value;
                _BlockHeight = 0;
            }
        }

        private double _BlockMarginXPercent;
        /// <summary>
        /// Block horizontal margin as a fraction of the container width. GetBlockLayout uses the
        /// resulting margin as the gap between the block and the remote area.
        /// </summary>
        public double BlockMarginXPercent
        {
            get
            {
                return _BlockMarginXPercent;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _BlockMarginXPercent = value;
                _BlockMarginX = 0;
            }
        }

        private double _BlockMarginYPercent;
        /// <summary>
        /// Block vertical margin as a fraction of the container height, exclusive with
        /// BlockMarginY.
        /// </summary>
        public double BlockMarginYPercent
        {
            get
            {
                return _BlockMarginYPercent;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 1)
                {
                    value = 1;
                }
                _BlockMarginYPercent = value;
                _BlockMarginY = 0;
            }
        }

        private int _BlockWidth;
        /// <summary>
        /// Absolute block width in pixels. When it is above zero it wins over BlockWidthPercent,
        /// and assigning it zeroes that fraction.
        /// </summary>
        public int BlockWidth
        {
            get
            {
                return _BlockWidth;
            }
            set
            {
                _BlockWidth = value;
                _BlockWidthPercent = 0;
            }
        }

        private int _BlockHeight;
        /// <summary>
        /// Absolute block height; exclusive with BlockHeightPercent.
        /// </summary>
        public int BlockHeight
        {
            get
            {
                return _BlockHeight;
            }
            set
            {
                _BlockHeight = value;
                _BlockHeightPercent = 0;
            }
        }

        private int _BlockMarginX;
        /// <summary>
        /// Absolute horizontal gap between the block and the remote grid, exclusive with
        /// BlockMarginXPercent.
        /// </summary>
        public int BlockMarginX
        {
            get
            {
                return _BlockMarginX;
            }
            set
            {
                _BlockMarginX = value;
                _BlockMarginXPercent = 0;
            }
        }

        private int _BlockMarginY;
        /// <summary>
        /// Absolute vertical gap between the block and the remote grid, exclusive with
        /// BlockMarginYPercent.
        /// </summary>
        public int BlockMarginY
        {
            get
            {
                return _BlockMarginY;
            }
            set
            {
                _BlockMarginY = value;
                _BlockMarginYPercent = 0;
            }
        }

        /// <summary>
        /// Pixel gap between neighbouring grid tiles. CalculateInlineFrames widens the area by this
        /// amount before sizing cells, and CalculateInlineFrame trims each cell by it, so tiles are
        /// separated by InlineMargin while the outer edges stay flush with the area.
        /// </summary>
        public int InlineMargin { get; set; }

        /// <summary>
        /// A new preset floats the local view in the bottom-right corner. All sizes start at zero,
        /// so the 0.25 defaults in CalculateFloatFrames and CalculateBlockFrame take effect on
        /// first use.
        /// </summary>
        public LayoutPreset()
        {
            Mode = LayoutMode.FloatLocal;
            Direction = LayoutDirection.Horizontal;
            Alignment = LayoutAlignment.BottomRight;
        }

        /// <summary>
        /// Writes this preset's settings into another preset. Every target size is first reset to
        /// zero, and then only values above zero are copied.
        /// </summary>
        public void CopyToPreset(LayoutPreset preset)
        {
            preset.Mode = Mode;
            preset.Direction = Direction;
            preset.Alignment = Alignment;
            preset.FloatWidth = 0;
            preset.FloatHeight = 0;
            preset.FloatMarginX = 0;
            preset.FloatMarginY = 0;
            preset.FloatWidthPercent = 0.0;
            preset.FloatHeightPercent = 0.0;
            preset.FloatMarginXPercent = 0.0;
            preset.FloatMarginYPercent = 0.0;
            preset.BlockWidth = 0;
            preset.BlockHeight = 0;
            preset.BlockMarginX = 0;
            preset.BlockMarginY = 0;
            preset.BlockWidthPercent = 0.0;
            preset.BlockHeightPercent = 0.0;
            preset.BlockMarginXPercent = 0.0;
            preset.BlockMarginYPercent = 0.0;
            preset.InlineMargin = 0;
            // Copying only positive values matters because each setter clears its partner. Copying
            // an unset FloatWidth of 0 after FloatWidthPercent 0.25 would wipe the fraction on the
            // target. Negative absolute values are not copied, so the target keeps 0 for them.
            if (FloatWidth > 0)
            {
                preset.FloatWidth = FloatWidth;
            }
            if (FloatHeight > 0)
            {
                preset.FloatHeight = FloatHeight;
            }
            if (FloatMarginX > 0)
            {
                preset.FloatMarginX = FloatMarginX;
            }
            if (FloatMarginY > 0)
            {
                preset.FloatMarginY = FloatMarginY;
            }
            if (FloatWidthPercent > 0)
            {
                preset.FloatWidthPercent = FloatWidthPercent;
            }
            if (FloatHeightPercent > 0)
            {
                preset.FloatHeightPercent = FloatHeightPercent;
            }
            if (FloatMarginXPercent > 0)
            {
                preset.FloatMarginXPercent = FloatMarginXPercent;
            }
            if (FloatMarginYPercent > 0)
            {
                preset.FloatMarginYPercent = FloatMarginYPercent;
            }
            if (BlockWidth > 0)
            {
                preset.BlockWidth = BlockWidth;
            }
            if (BlockHeight > 0)
            {
                preset.BlockHeight = BlockHeight;
            }
            if (BlockMarginX > 0)
            {
                preset.BlockMarginX = BlockMarginX;
            }
            if (BlockMarginY > 0)
            {
                preset.BlockMarginY = BlockMarginY;
            }
            if (BlockWidthPercent > 0)
            {
                preset.BlockWidthPercent = BlockWidthPercent;
            }
            if (BlockHeightPercent > 0)
            {
                preset.BlockHeightPercent = BlockHeightPercent;
            }
            if (BlockMarginXPercent > 0)
            {
                preset.BlockMarginXPercent = BlockMarginXPercent;
            }
            if (BlockMarginYPercent > 0)
            {
                preset.BlockMarginYPercent = BlockMarginYPercent;
            }
            // InlineMargin has no partner, but it follows the same rule: a zero or negative margin
            // on this preset leaves the target at 0.
            if (InlineMargin > 0)
            {
                preset.InlineMargin = InlineMargin;
            }
        }

        /// <summary>
        /// The mirror of CopyToPreset. It overwrites this preset from another one by resetting
        /// every size to zero, then taking only the positive values from the source, so that
        /// partner setters cannot erase what was copied.
        /// </summary>
        public void ApplyPreset(LayoutPreset preset)
        {
            Mode = preset.Mode;
            Direction = preset.Direction;
            Alignment = preset.Alignment;
            FloatWidth = 0;
            FloatHeight = 0;
            FloatMarginX = 0;
            FloatMarginY = 0;
            FloatWidthPercent = 0.0;
            FloatHeightPercent = 0.0;
            FloatMarginXPercent = 0.0;
            FloatMarginYPercent = 0.0;
            BlockWidth = 0;
            BlockHeight = 0;
            BlockMarginX = 0;
            BlockMarginY = 0;
            BlockWidthPercent = 0.0;
            BlockHeightPercent = 0.0;
            BlockMarginXPercent = 0.0;
            BlockMarginYPercent = 0.0;
            InlineMargin = 0;
            // Absolute values are applied before fractions. Because the source's setters keep its
            // pairs exclusive, at most one assignment per pair runs here.
            if (preset.FloatWidth > 0)
            {
                FloatWidth = preset.FloatWidth;

            }
            if (preset.FloatHeight > 0)
            {
                FloatHeight = preset.FloatHeight;
            }
            if (preset.FloatMarginX > 0)
            {
                FloatMarginX = preset.FloatMarginX;
            }
            if (preset.FloatMarginY > 0)
            {
                FloatMarginY = preset.FloatMarginY;
            }
            if (preset.FloatWidthPercent > 0)
            {
                FloatWidthPercent = preset.FloatWidthPercent;
            }
            if (preset.FloatHeightPercent > 0)
            {
                FloatHeightPercent = preset.FloatHeightPercent;
            }
            if (preset.FloatMarginXPercent > 0)
            {
                FloatMarginXPercent = preset.FloatMarginXPercent;
            }
            if (preset.FloatMarginYPercent > 0)
            {
                FloatMarginYPercent = preset.FloatMarginYPercent;
            }
            if (preset.BlockWidth > 0)
            {
                BlockWidth = preset.BlockWidth;
            }
            if (preset.BlockHeight > 0)
            {
                BlockHeight = preset.BlockHeight;
            }
            if (preset.BlockMarginX > 0)
            {
                BlockMarginX = preset.BlockMarginX;
            }
            if (preset.BlockMarginY > 0)
            {
                BlockMarginY = preset.BlockMarginY;
            }
            if (preset.BlockWidthPercent > 0)
            {
                BlockWidthPercent = preset.BlockWidthPercent;
            }
            if (preset.BlockHeightPercent > 0)
            {
                BlockHeightPercent = preset.BlockHeightPercent;
            }
            if (preset.BlockMarginXPercent > 0)
            {
                BlockMarginXPercent = preset.BlockMarginXPercent;
            }
            if (preset.BlockMarginYPercent > 0)
            {
                BlockMarginYPercent = preset.BlockMarginYPercent;
            }
            if (preset.InlineMargin > 0)
            {
                InlineMargin = preset.InlineMargin;
            }
        }

        /// <summary>
        /// Each read builds a fresh instance. On mobile it returns the single floating-local preset
        /// defined below; otherwise it returns a block layout with the local view centered along
        /// the bottom edge, one third of the container in each dimension, 10-pixel block gaps and
        /// 10-pixel tile gaps.
        /// </summary>
        public static LayoutPreset Skype
        {
            get
            {
                // Platform.Instance.IsMobile is read on every access, so the returned shape
                // depends on where the code runs.
                if (Platform.Instance.IsMobile)
                {
                    return LayoutPreset.Facetime;
                }
                return new LayoutPreset()
                {
                    Mode = LayoutMode.Block,
                    Direction = LayoutDirection.Horizontal,
                    Alignment = LayoutAlignment.Bottom,
                    BlockMarginX = 10,
                    BlockMarginY = 10,
                    BlockWidthPercent = 0.3333333333333333,
                    BlockHeightPercent = 0.3333333333333333,
                    InlineMargin = 10
                };
            }
        }

        /// <summary>
        /// Each read returns a new instance. On mobile the local view fills the screen and remotes
        /// float bottom-right at a quarter size. Elsewhere the local view is a two-thirds block at
        /// the top and the remotes are tiled below it with no gaps.
        /// </summary>
        public static LayoutPreset GoogleHangouts
        {
            get
            {
                if (Platform.Instance.IsMobile)
                {
                    
                    // FloatMarginX = 0 goes through the setter and also zeroes
                    // FloatMarginXPercent, so the remote group sits flush with the right edge but
                    // 10 pixels above the bottom.
                    return new LayoutPreset()
                    {
                        Mode = LayoutMode.FloatRemote,
                        Alignment = LayoutAlignment.BottomRight,
                        FloatMarginX = 0,
                        FloatMarginY = 10,
                        FloatWidthPercent = 0.25,
                        FloatHeightPercent = 0.25,
                        InlineMargin = 5
                    };
                }
                return new LayoutPreset()
                {
                    Mode = LayoutMode.Block,
                    Alignment = LayoutAlignment.Top,
                    BlockWidthPercent = 0.6666666666666666,
                    BlockHeightPercent = 0.6666666666666666,
                    InlineMargin = 0
                };
            }
        }

        /// <summary>
        /// A new instance whose local view is a quarter-size frame floating 10 pixels in from the
        /// bottom-right corner, while the remotes are tiled over the whole container.
        /// </summary>
        public static LayoutPreset Facetime
        {
            get
            {
                return new LayoutPreset()
                {
                    Mode = LayoutMode.FloatLocal,
                    Alignment = LayoutAlignment.BottomRight,
                    FloatMarginX = 10,
                    FloatMarginY = 10,
                    FloatWidthPercent = 0.25,
                    FloatHeightPercent = 0.25,
                    InlineMargin = 0
                };
            }
        }

        /// <summary>
        /// Convenience overload that always includes the local view and passes no video sizes. In
        /// InlineOverflow mode no sizes means no frames, so that mode returns an empty layout
        /// through this overload.
        /// </summary>
        public Layout CalculateLayout(int layoutWidth, int layoutHeight, int remoteCount, LayoutOrigin origin)
        {
            return CalculateLayout(layoutWidth, layoutHeight, true, remoteCount, origin, null, null);
        }

        /// <summary>
        /// Frames are first computed with the top-left corner as origin. Every frame is then
        /// flipped in place by TransformFrame using the clamped container size, not the Width and
        /// Height stored on the result, which block and overflow modes may change.
        /// </summary>
        public Layout CalculateLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount, LayoutOrigin origin, Size localVideoSize, Size[] remoteVideoSizes)
        {
            // Negative container sizes are clamped to 0 so that the fraction products and grid
            // arithmetic below start from a non-negative area.
            if (layoutWidth < 0)
            {
                layoutWidth = 0;
            }
            if (layoutHeight < 0)
            {
                layoutHeight = 0;
            }

            Layout layout = null;

            if (Mode == LayoutMode.FloatLocal)
            {
                layout = GetFloatLocalLayout(layoutWidth, layoutHeight, local, remoteCount, origin);
            }
            else if (Mode == LayoutMode.FloatRemote)
            {
                layout = GetFloatRemoteLayout(layoutWidth, layoutHeight, local, remoteCount, origin);
            }
            else if (Mode == LayoutMode.Block)
            {
                layout = GetBlockLayout(layoutWidth, layoutHeight, local, remoteCount, origin);
            }
            else if (Mode == LayoutMode.Inline)
            {
                layout = GetInlineLayout(layoutWidth, layoutHeight, local, remoteCount, origin);
            }
            else if (Mode == LayoutMode.InlineOverflow)
            {
                // Inline overflow ignores the local flag and remoteCount: the presence of
                // localVideoSize and the length of remoteVideoSizes decide how many frames are
                // built.
                layout = GetInlineOverflowLayout(layoutWidth, layoutHeight, origin, localVideoSize, remoteVideoSizes);
            }
            else
            {
                throw new Exception("Unrecognized layout mode.");
            }

            // GetSingleLayout and layouts built without a local view leave LocalFrame null, so it
            // is transformed only when present.
            if (layout.LocalFrame != null)
            {
                TransformFrame(layout.LocalFrame, origin, layoutWidth, layoutHeight);
            }
            foreach (var remoteFrame in layout.RemoteFrames)
            {
                TransformFrame(remoteFrame, origin, layoutWidth, layoutHeight);
            }
            return layout;
        }

        /// <summary>
        /// Used when there is nothing to arrange: the local view, if wanted, takes the whole
        /// container. Origin, Width and Height are not assigned here.
        /// </summary>
        private static Layout GetSingleLayout(int layoutWidth, int layoutHeight, bool local)
        {
            return new Layout()
            {
                LocalFrame = local ? new LayoutFrame(0, 0, layoutWidth, layoutHeight) : null
            };
        }

        /// <summary>
        /// With no remotes the local view simply fills the area. Otherwise the remotes are tiled
        /// over the full container from (0,0) and the local frame is placed by CalculateFloatFrame,
        /// so the two overlap.
        /// </summary>
        private Layout GetFloatLocalLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount, LayoutOrigin origin)
        {
            if (remoteCount == 0)
            {
                return GetSingleLayout(layoutWidth, layoutHeight, local);
            }

            return new Layout()
            {
                Origin = origin,
                Width = layoutWidth,
                Height = layoutHeight,
                LocalFrame = local ? CalculateFloatFrame(layoutWidth, layoutHeight) : null,
                RemoteFrames = CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount, 0, 0)
            };
        }

        /// <summary>
        /// The local frame fills the container while the remote frames are placed as a floating
        /// group. With remoteCount 0, CalculateFloatFrames yields an empty array because the grid
        /// builds zero columns.
        /// </summary>
        private Layout GetFloatRemoteLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount, LayoutOrigin origin)
        {
            return new Layout()
            {
                Origin = origin,
                Width = layoutWidth,
                Height = layoutHeight,
                LocalFrame = local ? CalculateFillFrame(layoutWidth, layoutHeight) : null,
                RemoteFrames = CalculateFloatFrames(layoutWidth, layoutHeight, remoteCount)
            };
        }

        /// <summary>
        /// Places the local view as a fixed block and tiles the remotes into the space left beside
        /// it. The returned Width and Height are the reduced remote area, because layoutWidth and
        /// layoutHeight are reassigned below.
        /// </summary>
        private Layout GetBlockLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount, LayoutOrigin origin)
        {
            int localMarginX = 0;
            int localMarginY = 0;
            // The block margins come back through out parameters. The block itself is placed
            // against the container edge without them; here they become the gap between the block
            // and the remote tiles.
            var localFrame = local ? CalculateBlockFrame(layoutWidth, layoutHeight, out localMarginX, out localMarginY) : null;
            var remoteFrames = new List<LayoutFrame>();
            // For Center the remotes are split into two groups, one on each side of the block.
            // remoteCount1 gets the smaller half, so 5 remotes split as 2 before the block and 3
            // after it.
            if (Alignment == LayoutAlignment.Center)
            {
                int remoteCount1 = DivideByTwo(remoteCount);
                int remoteCount2 = remoteCount - remoteCount1;
                int remoteBaseX = 0, remoteBaseY = 0;

                if (Direction == LayoutDirection.Vertical)
                {
                    // For a vertical split the block takes a column plus a margin on each side,
                    // and each remote group gets half of what is left. For width 1000, a 250-pixel
                    // block and marginX 10, localWidth is 270, each group is 365 wide, and the
                    // second group starts at x = 635.
                    int localWidth = localFrame == null ? 0 : localFrame.Width + localMarginX + localMarginX;
                    layoutWidth = DivideByTwo(layoutWidth - localWidth);
                    remoteBaseX = layoutWidth + localWidth;
                }
                else
                {
                    // Same split along the height: the first group takes the top half of the space
                    // left by the block and its two margins, and the second group starts just
                    // below the block.
                    int localBlockHeight = localFrame == null ? 0 : localFrame.Height + localMarginY + localMarginY;
                    layoutHeight = DivideByTwo(layoutHeight - localBlockHeight);
                    remoteBaseY = layoutHeight + localBlockHeight;
                }
                if (remoteCount1 > 0)
                {
                    remoteFrames.AddRange(CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount1, 0, 0));
                }
                if (remoteCount2 > 0)
                {
                    remoteFrames.AddRange(CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount2, remoteBaseX, remoteBaseY));
                }
            }
            else
            {
                int offset1 = 0, offset2 = 0;
                // Outside Center only one margin is added, because the block touches the container
                // edge and needs a gap on one side only. blockOffset1 applies when the block
                // shares the width and blockOffset2 when it shares the height.
                int blockOffset1 = localFrame == null ? 0 : localFrame.Width + localMarginX;
                int blockOffset2 = localFrame == null ? 0 : localFrame.Height + localMarginY;

                // Example: an 800x600 container with a 0.25 block and marginY 10 at Top gives a
                // 150-pixel block, so the remotes start at y = 160 and get a height of 440.
                if (Alignment == LayoutAlignment.Top)
                {
                    offset2 = blockOffset2;
                    layoutHeight -= blockOffset2;
                }
                else if (Alignment == LayoutAlignment.Bottom)
                {
                    layoutHeight -= blockOffset2;
                }
                else if (Alignment == LayoutAlignment.Left)
                {
                    offset1 = blockOffset1;
                    layoutWidth -= blockOffset1;
                }
                else if (Alignment == LayoutAlignment.Right)
                {
                    layoutWidth -= blockOffset1;
                }
                else if (Direction == LayoutDirection.Vertical)
                {
                    if (Alignment == LayoutAlignment.TopLeft || Alignment == LayoutAlignment.BottomLeft)
                    {
                        offset1 = blockOffset1;
                    }
                    layoutWidth -= blockOffset1;
                }
                else
                {
                    if (Alignment == LayoutAlignment.TopLeft || Alignment == LayoutAlignment.TopRight)
                    {
                        offset2 = blockOffset2;
                    }
                    layoutHeight -= blockOffset2;
                }

                remoteFrames.AddRange(CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount, offset1, offset2));
            }

            return new Layout()
            {
                Origin = origin,
                Width = layoutWidth,
                Height = layoutHeight,
                LocalFrame = localFrame,
                RemoteFrames = remoteFrames.ToArray()
            };
        }

        /// <summary>
        /// Builds one grid for all views, picks one cell for the local view by Alignment, and
        /// removes that cell from the remote list. If Alignment matches no branch, the index stays
        /// -1 and every cell is returned as remote.
        /// </summary>
        private Layout GetInlineLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount, LayoutOrigin origin)
        {
            // One extra cell is requested when the local view is shown, so 3 remotes with local
            // give a 4-cell grid.
            var frames = CalculateInlineFrames(layoutWidth, layoutHeight, remoteCount + (local ? 1 : 0), 0, 0);
            var localFrameIndex = -1;
            if (local)
            {
                // find the local frame.
                if (Alignment == LayoutAlignment.TopLeft)
                {
                    // Cell 0 is the first one produced, which is top-left in both fill directions.
                    localFrameIndex = 0;
                }
                else if (Alignment == LayoutAlignment.Top)
                {
                    var topRowIndexes = GetTopRowIndexes(frames);
                    // Picks the middle of the top row by position in the index list: a top row of
                    // 4 cells yields index list position 2.
                    localFrameIndex = topRowIndexes[DivideByTwo(topRowIndexes.Length)];
                }
                else if (Alignment == LayoutAlignment.TopRight)
                {
                    if (Direction == LayoutDirection.Horizontal)
                    {
                        var topRowIndexes = GetTopRowIndexes(frames);
                        localFrameIndex = topRowIndexes[topRowIndexes.Length - 1];
                    }
                    else
                    {
                        // Vertically filled grids go column by column, so the first right-column
                        // entry in production order is its topmost cell.
                        localFrameIndex = GetRightColumnIndexes(frames)[0];
                    }
                }
                else if (Alignment == LayoutAlignment.Left)
                {
                    var leftColumnIndexes = GetLeftColumnIndexes(frames);
                    localFrameIndex = leftColumnIndexes[DivideByTwo(leftColumnIndexes.Length)];
                }
                else if (Alignment == LayoutAlignment.Center)
                {
                    if (Direction == LayoutDirection.Horizontal)
                    {
                        var centerRowIndexes = GetCenterRowIndexes(frames);
                        // GetCenterRowIndexes matches frames whose Y equals the row nearest the
                        // vertical midpoint, then the middle entry of that row is chosen.
                        localFrameIndex = centerRowIndexes[DivideByTwo(centerRowIndexes.Length)];
                    }
                    else
                    {
                        var centerColumnIndexes = GetCenterColumnIndexes(frames);
                        localFrameIndex = centerColumnIndexes[DivideByTwo(centerColumnIndexes.Length)];
                    }
                }
                else if (Alignment == LayoutAlignment.Right)
                {
                    var rightColumnIndexes = GetRightColumnIndexes(frames);
                    localFrameIndex = rightColumnIndexes[DivideByTwo(rightColumnIndexes.Length)];
                }
                else if (Alignment == LayoutAlignment.BottomLeft)
                {
                    if (Direction == LayoutDirection.Horizontal)
                    {
                        var bottomRowIndexes = GetBottomRowIndexes(frames);
                        // Horizontal grids produce each row left to right, so the first bottom-row
                        // entry is the leftmost.
                        localFrameIndex = bottomRowIndexes[0];
                    }
                    else
                    {
                        var leftColumnIndexes = GetLeftColumnIndexes(frames);
                        // In a vertical grid the left column is produced top to bottom, so its
                        // last entry is the bottom-left cell.
                        localFrameIndex = leftColumnIndexes[leftColumnIndexes.Length - 1];
                    }
                }
                else if (Alignment == LayoutAlignment.Bottom)
                {
                    var bottomRowIndexes = GetBottomRowIndexes(frames);
                    localFrameIndex = bottomRowIndexes[DivideByTwo(bottomRowIndexes.Length)];
                }
                else if(Alignment == LayoutAlignment.BottomRight)
                {
                    // The last cell produced ends the final row or column, which is the
                    // bottom-right position in both directions.
                    localFrameIndex = frames.Length - 1;
                }
            }

            return new Layout()
            {
                Origin = origin,
                Width = layoutWidth,
                Height = layoutHeight,
                LocalFrame = localFrameIndex == -1 ? null : frames[localFrameIndex],
                RemoteFrames = localFrameIndex == -1 ? frames : SpliceLayoutFrame(frames, localFrameIndex)
            };
        }

        /// <summary>
        /// Lays frames end to end along Direction with sizes taken from each video's aspect ratio.
        /// The strip may be longer than the container, which is why the result reports the summed
        /// length.
        /// </summary>
        private Layout GetInlineOverflowLayout(int layoutWidth, int layoutHeight, LayoutOrigin origin, Size localVideoSize, Size[] remoteVideoSizes)
        {
            var frames = CalculateInlineOverflowFrames(layoutWidth, layoutHeight, 0, 0, localVideoSize, remoteVideoSizes);
            // With no sizes at all there is nothing to place, and this early return keeps the row
            // and column helpers from running on an empty array.
            if (frames.Length == 0)
            {
                return new Layout()
                {
                    Origin = origin,
                    Width = layoutWidth,
                    Height = layoutHeight,
                    LocalFrame = null,
                    RemoteFrames = new LayoutFrame[0]
                };
            }
            int localFrameIndex = -1;
            // The local frame is chosen only when a local size was given. The choice follows the
            // same Alignment rules as the inline grid, so it selects a position in the strip.
            if (localVideoSize != null)
            {
                // find the local frame.
                if (Alignment == LayoutAlignment.TopLeft)
                {
                    localFrameIndex = 0;
                }
                else if (Alignment == LayoutAlignment.Top)
                {
                    // In a horizontal strip every frame has Y = 0, so the top row is the whole
                    // strip; Top with 3 frames picks index 1.
                    var topRowIndexes = GetTopRowIndexes(frames);
                    localFrameIndex = topRowIndexes[DivideByTwo(topRowIndexes.Length)];
                }
                else if (Alignment == LayoutAlignment.TopRight)
                {
                    if (Direction == LayoutDirection.Horizontal)
                    {
                        var topRowIndexes = GetTopRowIndexes(frames);
                        localFrameIndex = topRowIndexes[topRowIndexes.Length - 1];
                    }
                    else
                    {
                        localFrameIndex = GetRightColumnIndexes(frames)[0];
                    }
                }
                else if (Alignment == LayoutAlignment.Left)
                {
                    var leftColumnIndexes = GetLeftColumnIndexes(frames);
                    localFrameIndex = leftColumnIndexes[DivideByTwo(leftColumnIndexes.Length)];
                }
                else if (Alignment == LayoutAlignment.Center)
                {
                    if (Direction == LayoutDirection.Horizontal)
                    {
                        var centerRowIndexes = GetCenterRowIndexes(frames);
                        localFrameIndex = centerRowIndexes[DivideByTwo(centerRowIndexes.Length)];
                    }
                    else
                    {
                        var centerColumnIndexes = GetCenterColumnIndexes(frames);
                        localFrameIndex = centerColumnIndexes[DivideByTwo(centerColumnIndexes.Length)];
                    }
                }
                else if (Alignment == LayoutAlignment.Right)
                {
                    var rightColumnIndexes = GetRightColumnIndexes(frames);
                    localFrameIndex = rightColumnIndexes[DivideByTwo(rightColumnIndexes.Length)];
                }
                else if (Alignment == LayoutAlignment.BottomLeft)
                {
                    if (Direction == LayoutDirection.Horizontal)
                    {
                        var bottomRowIndexes = GetBottomRowIndexes(frames);
                        localFrameIndex = bottomRowIndexes[0];
                    }
                    else
                    {
                        var leftColumnIndexes = GetLeftColumnIndexes(frames);
                        localFrameIndex = leftColumnIndexes[leftColumnIndexes.Length - 1];
                    }
                }
                else if (Alignment == LayoutAlignment.Bottom)
                {
                    var bottomRowIndexes = GetBottomRowIndexes(frames);
                    localFrameIndex = bottomRowIndexes[DivideByTwo(bottomRowIndexes.Length)];
                }
                else if (Alignment == LayoutAlignment.BottomRight)
                {
                    localFrameIndex = frames.Length - 1;
                }
            }

            // Width becomes the sum of frame widths while Height stays the container height. For
            // example, frames 480 and 320 wide give Width 800 even in a 640-wide container.
            if (Direction == LayoutDirection.Horizontal)
            {
                int totalWidth = 0;
                foreach (var frame in frames)
                {
                    totalWidth += frame.Width;
                }

                return new Layout()
                {
                    Origin = origin,
                    Width = totalWidth,
                    Height = layoutHeight,
                    LocalFrame = localFrameIndex == -1 ? null : frames[localFrameIndex],
                    RemoteFrames = localFrameIndex == -1 ? frames : SpliceLayoutFrame(frames, localFrameIndex)
                };
            }
            else
            {
                // The vertical strip mirrors this: Height is the summed frame height and Width is
                // the container width.
                int totalHeight = 0;
                foreach (var frame in frames)
                {
                    totalHeight += frame.Height;
                }
                return new Layout()
                {
                    Origin = origin,
                    Width = layoutWidth,
                    Height = totalHeight,
                    LocalFrame = localFrameIndex == -1 ? null : frames[localFrameIndex],
                    RemoteFrames = localFrameIndex == -1 ? frames : SpliceLayoutFrame(frames, localFrameIndex)
                };
            }
        }

        /// <summary>
        /// Returns, in production order, the indexes of all frames whose Y equals the smallest Y.
        /// It counts them first so the result array can be sized exactly before it is filled.
        /// </summary>
        private int[] GetTopRowIndexes(LayoutFrame[] frames)
        {
            var topCoordinate = GetYMin(frames);
            var topCount = 0;
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].Y == topCoordinate)
                {
                    topCount++;
                }
            }
            var currentIndex = 0;
            var indexes = new int[topCount];
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].Y == topCoordinate)
                {
                    indexes[currentIndex++] = i;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Same two-pass collection, keyed on the largest Y. Rows are recognised by exact Y
        /// equality, so only frames starting on the same pixel row are grouped.
        /// </summary>
        private int[] GetBottomRowIndexes(LayoutFrame[] frames)
        {
            var bottomCoordinate = GetYMax(frames);
            var bottomCount = 0;
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].Y == bottomCoordinate)
                {
                    bottomCount++;
                }
            }
            var currentIndex = 0;
            var indexes = new int[bottomCount];
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].Y == bottomCoordinate)
                {
                    indexes[currentIndex++] = i;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Collects the frames sharing the smallest X, in production order.
        /// </summary>
        private int[] GetLeftColumnIndexes(LayoutFrame[] frames)
        {
            var leftCoordinate = GetXMin(frames);
            var leftCount = 0;
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].X == leftCoordinate)
                {
                    leftCount++;
                }
            }
            var currentIndex = 0;
            var indexes = new int[leftCount];
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].X == leftCoordinate)
                {
                    indexes[currentIndex++] = i;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Collects the frames sharing the largest X, in production order.
        /// </summary>
        private int[] GetRightColumnIndexes(LayoutFrame[] frames)
        {
            var rightCoordinate = GetXMax(frames);
            var rightCount = 0;
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].X == rightCoordinate)
                {
                    rightCount++;
                }
            }
            var currentIndex = 0;
            var indexes = new int[rightCount];
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].X == rightCoordinate)
                {
                    indexes[currentIndex++] = i;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Collects the frames whose Y equals the value GetYMid picked. Because GetYMid returns an
        /// actual frame Y, the result is not empty when frames exist.
        /// </summary>
        private int[] GetCenterRowIndexes(LayoutFrame[] frames)
        {
            var centerCoordinate = GetYMid(frames);
            var centerCount = 0;
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].Y == centerCoordinate)
                {
                    centerCount++;
                }
            }
            var currentIndex = 0;
            var indexes = new int[centerCount];
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].Y == centerCoordinate)
                {
                    indexes[currentIndex++] = i;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Collects the frames whose X equals the value GetXMid picked.
        /// </summary>
        private int[] GetCenterColumnIndexes(LayoutFrame[] frames)
        {
            var centerCoordinate = GetXMid(frames);
            var centerCount = 0;
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].X == centerCoordinate)
                {
                    centerCount++;
                }
            }
            var currentIndex = 0;
            var indexes = new int[centerCount];
            for (var i = 0; i < frames.Length; i++)
            {
                if (frames[i].X == centerCoordinate)
                {
                    indexes[currentIndex++] = i;
                }
            }
            return indexes;
        }

        /// <summary>
        /// Linear scan for the smallest X among the frames.
        /// </summary>
        private static int GetXMin(LayoutFrame[] frames)
        {
            if (frames.Length == 0)
            {
                return frames[0].X;
            }
            var minValue = frames[0].X;
            for (var i = 1; i < frames.Length; i++)
            {
                var curValue = frames[i].X;
                if (curValue < minValue)
                {
                    minValue = curValue;
                }
            }
            return minValue;
        }

        /// <summary>
        /// Linear scan for the smallest Y among the frames.
        /// </summary>
        private static int GetYMin(LayoutFrame[] frames)
        {
            if (frames.Length == 0)
            {
                return frames[0].Y;
            }
            var minValue = frames[0].Y;
            for (var i = 1; i < frames.Length; i++)
            {
                var curValue = frames[i].Y;
                if (curValue < minValue)
                {
                    minValue = curValue;
                }
            }
            return minValue;
        }

        /// <summary>
        /// Linear scan for the largest X among the frames.
        /// </summary>
        private static int GetXMax(LayoutFrame[] frames)
        {
            if (frames.Length == 0)
            {
                return frames[0].X;
            }
            var maxValue = frames[0].X;
            for (var i = 1; i < frames.Length; i++)
            {
                var curValue = frames[i].X;
                if (curValue > maxValue)
                {
                    maxValue = curValue;
                }
            }
            return maxValue;
        }

        /// <summary>
        /// Linear scan for the largest Y among the frames.
        /// </summary>
        private static int GetYMax(LayoutFrame[] frames)
        {
            if (frames.Length == 0)
            {
                return frames[0].Y;
            }
            var maxValue = frames[0].Y;
            for (var i = 1; i < frames.Length; i++)
            {
                var curValue = frames[i].Y;
                if (curValue > maxValue)
                {
                    maxValue = curValue;
                }
            }
            return maxValue;
        }

        /// <summary>
        /// Finds the existing X value closest to the halfway point between the extremes. With
        /// column X values 0, 300 and 600, the target is 300 and 300 is returned.
        /// </summary>
        private static int GetXMid(LayoutFrame[] frames)
        {
            int xMin = GetXMin(frames);
            int xMax = GetXMax(frames);
            if (xMin == xMax)
            {
                return xMin;
            }
            var target = DivideByTwo(xMin + xMax);
            var minValue = frames[0].X;
            var minDifference = MathAssistant.Abs(target - minValue);
            for (var i = 1; i < frames.Length; i++)
            {
                var curValue = frames[i].X;
                var curDifference = MathAssistant.Abs(target - curValue);
                // The strict comparison keeps the earlier frame on ties. With X values 0 and 300,
                // the target is 150 and both differ by 150, so 0 wins.
                if (curDifference < minDifference)
                {
                    minValue = curValue;
                    minDifference = curDifference;
                }
            }
            return minValue;
        }

        /// <summary>
        /// Vertical counterpart: returns the existing Y closest to the midpoint of the smallest and
        /// largest Y, with ties going to the earlier frame.
        /// </summary>
        private static int GetYMid(LayoutFrame[] frames)
        {
            int yMin = GetYMin(frames);
            int yMax = GetYMax(frames);
            if (yMin == yMax)
            {
                return yMin;
            }
            var target = DivideByTwo(yMin + yMax);
            var minValue = frames[0].Y;
            var minDifference = MathAssistant.Abs(target - minValue);
            for (var i = 1; i < frames.Length; i++)
            {
                var curValue = frames[i].Y;
                var curDifference = MathAssistant.Abs(target - curValue);
                if (curDifference < minDifference)
                {
                    minValue = curValue;
                    minDifference = curDifference;
                }
            }
            return minValue;
        }

        /// <summary>
        /// Returns a new array without the frame at index; the frames themselves are shared, not
        /// copied. For 5 frames and index 2 it joins frames 0..1 with frames 3..4.
        /// </summary>
        private static LayoutFrame[] SpliceLayoutFrame(LayoutFrame[] frames, int index)
        {
            var start = index + 1;
            return MergeLayoutFrames(TakeLayoutFrames(frames, 0, index), TakeLayoutFrames(frames, start, frames.Length - start));
        }

        /// <summary>
        /// Copies length consecutive references starting at start; a length of 0 gives an empty
        /// array, which covers removing the first or last frame.
        /// </summary>
        private static LayoutFrame[] TakeLayoutFrames(LayoutFrame[] frames, int start, int length)
        {
            var newFrames = new LayoutFrame[length];
            for (var i = 0; i < newFrames.Length; i++)
            {
                newFrames[i] = frames[start + i];
            }
            return newFrames;
        }

        /// <summary>
        /// Concatenates two frame arrays into a new one, keeping their order.
        /// </summary>
        private static LayoutFrame[] MergeLayoutFrames(LayoutFrame[] firstFrames, LayoutFrame[] lastFrames)
        {
            var firstCount = firstFrames.Length;
            var lastCount = lastFrames.Length;
            var frames = new LayoutFrame[firstCount + lastCount];
            for (var i = 0; i < firstCount; i++)
            {
                frames[i] = firstFrames[i];
            }
            for (var i = 0; i < lastCount; i++)
            {
                frames[i + firstCount] = lastFrames[i];
            }
            return frames;
        }

        /// <summary>
        /// A frame covering the whole container, used for the local view behind floating remotes.
        /// </summary>
        private LayoutFrame CalculateFillFrame(int layoutWidth, int layoutHeight)
        {
            return new LayoutFrame(0, 0, layoutWidth, layoutHeight);
        }

        /// <summary>
        /// A single float frame uses the multi-frame path with count 1, so it picks up the same
        /// sizing, margins and alignment.
        /// </summary>
        private LayoutFrame CalculateFloatFrame(int layoutWidth, int layoutHeight)
        {
            return CalculateFloatFrames(layoutWidth, layoutHeight, 1)[0];
        }

        /// <summary>
        /// Computes the block's size and corner position inside the full container and hands back
        /// the margins for GetBlockLayout to use as gaps.
        /// </summary>
        private LayoutFrame CalculateBlockFrame(int layoutWidth, int layoutHeight, out int marginX, out int marginY)
        {
            // When both halves of a size pair are zero, a 0.25 fraction is stored on the preset
            // itself through the setter, so later calls and CopyToPreset see it.
            if (BlockWidth == 0 && BlockWidthPercent == 0)
            {
                BlockWidthPercent = 0.25;
            }
            if (BlockHeight == 0 && BlockHeightPercent == 0)
            {
                BlockHeightPercent = 0.25;
            }

            // Absolute sizes win when above zero; otherwise the fraction is applied and truncated
            // by the int cast. For example, 800 x 0.25 gives 200.
            var localWidth = BlockWidth > 0 ? BlockWidth : (int)(layoutWidth * BlockWidthPercent);
            var localHeight = BlockHeight > 0 ? BlockHeight : (int)(layoutHeight * BlockHeightPercent);
            marginX = BlockMarginX > 0 ? BlockMarginX : (int)(layoutWidth * BlockMarginXPercent);
            marginY = BlockMarginY > 0 ? BlockMarginY : (int)(layoutHeight * BlockMarginYPercent);

            var localX = 0;
            // Left alignments pin the block to x = 0, the middle column centres it, and right
            // alignments push it to the far edge. For 800 wide and 200 wide, centred X is 300 and
            // right X is 600.
            switch (Alignment)
            {
                case LayoutAlignment.TopLeft:
                case LayoutAlignment.Left:
                case LayoutAlignment.BottomLeft:
                    localX = 0;
                    break;
                case LayoutAlignment.Top:
                case LayoutAlignment.Center:
                case LayoutAlignment.Bottom:
                    localX = DivideByTwo(layoutWidth - localWidth);
                    break;
                case LayoutAlignment.TopRight:
                case LayoutAlignment.Right:
                case LayoutAlignment.BottomRight:
                    localX = layoutWidth - localWidth;
                    break;
            }

            var localY = 0;
            // Same three-way choice on the vertical axis. For 600 high and 150 high, bottom
            // alignments give y = 450.
            switch (Alignment)
            {
                case LayoutAlignment.TopLeft:
                case LayoutAlignment.Top:
                case LayoutAlignment.TopRight:
                    localY = 0;
                    break;
                case LayoutAlignment.Left:
                case LayoutAlignment.Center:
                case LayoutAlignment.Right:
                    localY = DivideByTwo(layoutHeight - localHeight);
                    break;
                case LayoutAlignment.BottomLeft:
                case LayoutAlignment.Bottom:
                case LayoutAlignment.BottomRight:
                    localY = layoutHeight - localHeight;
                    break;
            }

            return new LayoutFrame(localX, localY, localWidth, localHeight);
        }

        /// <summary>
        /// Sizes one frame from the float settings, scales the group length by count along
        /// Direction, limited to the container, tiles it with the grid builder, and then shifts the
        /// whole group into place.
        /// </summary>
        private LayoutFrame[] CalculateFloatFrames(int layoutWidth, int layoutHeight, int count)
        {
            // As with the block frame, unset size pairs are filled in on the preset with a 0.25
            // default.
            if (FloatWidth == 0 && FloatWidthPercent == 0)
            {
                FloatWidthPercent = 0.25;
            }
            if (FloatHeight == 0 && FloatHeightPercent == 0)
            {
                FloatHeightPercent = 0.25;
            }

            var totalWidth = FloatWidth > 0 ? FloatWidth : (int)(layoutWidth * FloatWidthPercent);
            var totalHeight = FloatHeight > 0 ? FloatHeight : (int)(layoutHeight * FloatHeightPercent);
            var marginX = FloatMarginX > 0 ? FloatMarginX : (int)(layoutWidth * FloatMarginXPercent);
            var marginY = FloatMarginY > 0 ? FloatMarginY : (int)(layoutHeight * FloatMarginYPercent);
            // Only the stacking axis grows with count. Three 160-wide frames want 480 pixels, but
            // a 400-wide container caps the group at 400, and the grid then divides that width
            // between them.
            if (Direction == LayoutDirection.Horizontal)
            {
                totalWidth = MathAssistant.Min(layoutWidth, totalWidth * count);
            }
            else
            {
                totalHeight = MathAssistant.Min(layoutHeight, totalHeight * count);
            }

            // The group is tiled from (0,0), so the offsets below move it into position;
            // InlineMargin also separates frames within the group.
            var frames = CalculateInlineFrames(totalWidth, totalHeight, count, 0, 0);

            // Margins apply only toward the edge the group touches; centred alignments ignore
            // them. Bottom rows subtract marginY, so the group ends marginY above the bottom.
            switch (Alignment)
            {
                case LayoutAlignment.TopLeft:
                case LayoutAlignment.Top:
                case LayoutAlignment.TopRight:
                    foreach (var frame in frames)
                    {
                        frame.Y += marginY;
                    }
                    break;
                case LayoutAlignment.Left:
                case LayoutAlignment.Center:
                case LayoutAlignment.Right:
                    foreach (var frame in frames)
                    {
                        frame.Y += DivideByTwo(layoutHeight - totalHeight);
                    }
                    break;
                case LayoutAlignment.BottomLeft:
                case LayoutAlignment.Bottom:
                case LayoutAlignment.BottomRight:
                    foreach (var frame in frames)
                    {
                        frame.Y += layoutHeight - totalHeight - marginY;
                    }
                    break;
            }

            // Example with a 640x480 container, 0.25 sizes, margins of 10 and BottomRight: the
            // single frame is 160x120 and ends at (470, 350).
            switch (Alignment)
            {
                case LayoutAlignment.TopLeft:
                case LayoutAlignment.Left:
                case LayoutAlignment.BottomLeft:
                    foreach (var frame in frames)
                    {
                        frame.X += marginX;
                    }
                    break;
                case LayoutAlignment.Top:
                case LayoutAlignment.Center:
                case LayoutAlignment.Bottom:
                    foreach (var frame in frames)
                    {
                        frame.X += DivideByTwo(layoutWidth - totalWidth);
                    }
                    break;
                case LayoutAlignment.TopRight:
                case LayoutAlignment.Right:
                case LayoutAlignment.BottomRight:
                    foreach (var frame in frames)
                    {
                        frame.X += layoutWidth - totalWidth - marginX;
                    }
                    break;
            }

            return frames;
        }

        /// <summary>
        /// Tiles count frames into the given area offset by baseX and baseY. It fills complete rows
        /// (or columns when Vertical) from the table, then lays out a partly filled last row or
        /// column as its own grid in the space left, so its tiles can be larger.
        /// </summary>
        private LayoutFrame[] CalculateInlineFrames(int layoutWidth, int layoutHeight, int count, int baseX, int baseY)
        {
            var frames = new List<LayoutFrame>();
            // The area is widened by InlineMargin because each cell carries half a margin on every
            // side, and CalculateInlineFrame trims the cell back. For 1000x500 with margin 10 and
            // count 2, the table is computed on 1010x510 and gives two 505x510 cells.
            var table = CalculateTable(layoutWidth + InlineMargin, layoutHeight + InlineMargin, count);
            var columnCount = table.ColumnCount;
            var rowCount = table.RowCount;
            var cellWidth = table.CellWidth;
            var cellHeight = table.CellHeight;
            var cellMargin = DivideByTwo(InlineMargin);

            if (Direction == LayoutDirection.Horizontal)
            {
                var created = 0;
                int top = baseY + cellMargin;
                // The cell size is floored, so remaining is the number of leftover pixels. The
                // first rows each get one extra pixel so that the tiles fill the height exactly.
                int remaining = layoutHeight - rowCount * cellHeight + InlineMargin;
                for (var row = 0; row < rowCount; row++)
                {
                    int rowHeightBuffer = row < remaining ? 1 : 0;
                    var trueColumnCount = columnCount;
                    // Only the last row may be partial. created counts the frames already made, so
                    // 3 frames in a 2x2 table leave one frame for the last row.
                    if (row == rowCount - 1)
                    {
                        trueColumnCount = count - created;
                    }
                    int left = baseX + cellMargin;
                    // A partial last row below other rows is re-tiled as its own grid. For 3
                    // frames in 600x600 with no margin, the two top tiles are 300x300 and the last
                    // tile becomes 600x300 at y = 300. A single-row grid skips this branch, so the
                    // recursion ends.
                    if (row == rowCount - 1 && rowCount > 1)
                    {
                        var trueLeft = left - cellMargin;
                        var trueTop = top - cellMargin;
                        frames.AddRange(CalculateInlineFrames(baseX + layoutWidth, baseY + layoutHeight - trueTop, trueColumnCount, trueLeft, trueTop));
                    }
                    else
                    {
                        // Leftover width pixels are handed out one per column from the left. With
                        // width 1001 and two 505-wide cells, the first tile is 496 wide and the
                        // second 495, starting at 506, so the row ends at 1001.
                        int remaining2 = layoutWidth - trueColumnCount * cellWidth + InlineMargin;
                        for (var column = 0; column < trueColumnCount; column++)
                        {
                            var widthBuffer = column < remaining2 ? 1 : 0;
                            var frame = CalculateInlineFrame(left, top, cellWidth + widthBuffer, cellHeight + rowHeightBuffer);
                            frames.Add(frame);
                            left += cellWidth + widthBuffer;
                            created++;
                        }
                    }
                    // Advancing by the full cell height, not the trimmed tile height, is what
                    // leaves the InlineMargin gap between rows.
                    top += cellHeight + rowHeightBuffer;
                }
            }
            else
            {
                var created = 0;
                int left = baseX + cellMargin;
                // The Vertical branch mirrors the horizontal one. It works column by column,
                // spreads leftover width pixels over the first columns, and re-tiles a partial
                // last column in the space to its right.
                int remaining = layoutWidth - columnCount * cellWidth + InlineMargin;
                for (var column = 0; column < columnCount; column++)
                {
                    int columnHeightBuffer = column < remaining ? 1 : 0;
                    int trueRowCount = rowCount;
                    if (column == columnCount - 1)
                    {
                        trueRowCount = count - created;
                    }
                    var top = baseY + cellMargin;
                    if (column == columnCount - 1 && columnCount > 1)
                    {
                        int trueLeft = left - cellMargin;
                        int trueTop = top - cellMargin;
                        frames.AddRange(CalculateInlineFrames(baseX + layoutWidth - trueLeft, baseY + layoutHeight, trueRowCount, trueLeft, trueTop));
                    }
                    else
                    {
                        // Leftover height pixels are spread over the first tiles of each full
                        // column, giving one extra pixel each.
                        int remaining2 = layoutHeight - trueRowCount * cellHeight + InlineMargin;
                        for (var row = 0; row < trueRowCount; row++)
                        {
                            int heightBuffer = row < remaining2 ? 1 : 0;
                            var frame = CalculateInlineFrame(left, top, cellWidth + columnHeightBuffer, cellHeight + heightBuffer);
                            frames.Add(frame);
                            top += cellHeight + heightBuffer;
                            created++;
                        }
                    }
                    left += cellWidth + columnHeightBuffer;
                }
            }

            return frames.ToArray();
        }

        /// <summary>
        /// Converts a padded cell into the visible tile by moving it back by half the margin and
        /// shrinking it by the full margin. With margin 10, the cell at (5,5) sized 505x510 becomes
        /// the tile at (0,0) sized 495x500.
        /// </summary>
        private LayoutFrame CalculateInlineFrame(int cellX, int cellY, int cellWidth, int cellHeight)
        {
            var localCellMargin = DivideByTwo(InlineMargin);
            var localX = cellX - localCellMargin;
            var localY = cellY - localCellMargin;
            var localWidth = cellWidth - InlineMargin;
            var localHeight = cellHeight - InlineMargin;
            return new LayoutFrame(localX, localY, localWidth, localHeight);
        }

        /// <summary>
        /// Builds the local frame first, if its size is given, and then one frame per remote size.
        /// Each frame starts where the previous one ended along Direction, beginning at baseX or
        /// baseY.
        /// </summary>
        private LayoutFrame[] CalculateInlineOverflowFrames(int layoutWidth, int layoutHeight, int baseX, int baseY, Size localVideoSize, Size[] remoteVideoSizes)
        {
            var frames = new List<LayoutFrame>();
            if (Direction == LayoutDirection.Horizontal)
            {
                var localBaseX = baseX;
                if (localVideoSize != null)
                {
                    var frame = CalculateInlineOverflowFrame(localBaseX, layoutHeight, localVideoSize, Direction);
                    localBaseX += frame.Width;
                    frames.Add(frame);
                }
                if (remoteVideoSizes != null)
                {
                    foreach (var remoteVideoSize in remoteVideoSizes)
                    {
                        var frame = CalculateInlineOverflowFrame(localBaseX, layoutHeight, remoteVideoSize, Direction);
                        localBaseX += frame.Width;
                        frames.Add(frame);
                    }
                }
            }
            else
            {
                var localBaseY = baseY;
                if (localVideoSize != null)
                {
                    var frame = CalculateInlineOverflowFrame(localBaseY, layoutWidth, localVideoSize, Direction);
                    localBaseY += frame.Height;
                    frames.Add(frame);
                }
                if (remoteVideoSizes != null)
                {
                    foreach (var remoteVideoSize in remoteVideoSizes)
                    {
                        var frame = CalculateInlineOverflowFrame(localBaseY, layoutWidth, remoteVideoSize, Direction);
                        localBaseY += frame.Height;
                        frames.Add(frame);
                    }
                }
            }
            return frames.ToArray();
        }

        /// <summary>
        /// Fits a video into the strip by fixing the cross-axis measurement and scaling the other
        /// side by the aspect ratio. For a strip height of 360 and a 640x480 video, the frame is
        /// 480 wide.
        /// </summary>
        private static LayoutFrame CalculateInlineOverflowFrame(int baseCoordinate, int layoutMeasurement, Size videoSize, LayoutDirection direction)
        {
            if (direction == LayoutDirection.Horizontal)
            {
                // A zero video height would divide by zero, so a zero-length frame is returned
                // instead, and the next frame starts at the same coordinate.
                if (videoSize.Height == 0)
                {
                    return new LayoutFrame(baseCoordinate, 0, 0, layoutMeasurement);
                }
                return new LayoutFrame(baseCoordinate, 0, layoutMeasurement * videoSize.Width / videoSize.Height, layoutMeasurement);
            }
            else
            {
                // In a vertical strip the width is fixed and the height is derived; a zero video
                // width gives a zero-height frame.
                if (videoSize.Width == 0)
                {
                    return new LayoutFrame(0, baseCoordinate, layoutMeasurement, 0);
                }
                return new LayoutFrame(0, baseCoordinate, layoutMeasurement, layoutMeasurement * videoSize.Height / videoSize.Width);
            }
        }

        /// <summary>
        /// Tries every column count from count down to 1, with rows = Ceil(count / columns), and
        /// keeps the layout whose smaller cell side is largest. The doubles make the divisions
        /// fractional until the final Floor.
        /// </summary>
        private static LayoutTable CalculateTable(int tableWidth, int tableHeight, int count)
        {
            double maxRectWidth = 0;
            double columnCount = 1;
            double rowCount = 1;
            for (double currentColumnCount = count; currentColumnCount >= 1; currentColumnCount--)
            {
                var currentRowCount = MathAssistant.Ceil(count / currentColumnCount);
                var currentRectWidth1 = tableWidth / currentColumnCount;
                var currentRectWidth2 = tableHeight / currentRowCount;
                var currentRectWidth = currentRectWidth1 < currentRectWidth2 ? currentRectWidth1 : currentRectWidth2;
                // Because the test is >=, ties go to the later candidate, which has fewer columns.
                // For 3 cells in 600x600, 3 columns give 200, 2 columns give 300 and 1 column
                // gives 200, so 2x2 with 300x300 cells wins.
                if (currentRectWidth >= maxRectWidth)
                {
                    maxRectWidth = currentRectWidth;
                    columnCount = currentColumnCount;
                    rowCount = currentRowCount;
                }
            }
            // With count 0 the loop never runs and the table is a single cell covering the whole
            // area.
            var mediaWidth = (int)MathAssistant.Floor(tableWidth / columnCount);
            var mediaHeight = (int)MathAssistant.Floor(tableHeight / rowCount);
            return new LayoutTable((int)columnCount, (int)rowCount, mediaWidth, mediaHeight);
        }

        /// <summary>
        /// Mirrors a frame computed with a top-left origin into the requested origin, changing it
        /// in place. Top-left matches no case and leaves the frame unchanged.
        /// </summary>
        internal static void TransformFrame(LayoutFrame frame, LayoutOrigin origin, int layoutWidth, int layoutHeight)
        {
            bool flipX = false, flipY = false;
            switch (origin)
            {
                case LayoutOrigin.BottomLeft:
                    flipY = true;
                    break;
                case LayoutOrigin.BottomRight:
                    flipX = true;
                    flipY = true;
                    break;
                case LayoutOrigin.TopRight:
                    flipX = true;
                    break;
            }
            if (flipX)
            {
                // Flipping keeps the frame inside the container: in a 640-wide container, a frame
                // at X 470 and 160 wide moves to X 10.
                frame.X = layoutWidth - frame.X - frame.Width;
            }
            if (flipY)
            {
                frame.Y = layoutHeight - frame.Y - frame.Height;
            }
        }

        /// <summary>
        /// Halves via Floor of a floating-point division, so 7 gives Floor(3.5) and 730 gives 365.
        /// </summary>
        private static int DivideByTwo(int value)
        {
            return (int)MathAssistant.Floor(value / 2.0);
        }
    }
}

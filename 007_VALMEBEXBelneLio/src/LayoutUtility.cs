/*
 * Positions the local preview frame inside a remote video frame so that it sits where the local
 * connection appears in a video layout. The Layout overloads pick the local frame and one remote
 * frame. The viewId overloads choose the remote frame by view id and first pass the video layout's
 * frames through LayoutPreset.TransformFrame. Every overload ends in the frame-based overload,
 * which changes the local frame in place and reports whether it was positioned.
 */
namespace VALMEBEX.BelneLio {
    public class LayoutUtility {

        /// <summary>
        /// Uses the first remote frame. With no layout or no remote frames, the frame-based
        /// overload receives null and returns false.
        /// </summary>
        public static bool FloatLocalPreview(Layout layout, VideoLayout videoLayout, string localConnectionId) {
            LayoutFrame localFrame = null;
            LayoutFrame remoteFrame = null;

            if (layout != null) {
                localFrame = layout.LocalFrame;
                var remoteFrames = layout.RemoteFrames;

                if (remoteFrames != null && remoteFrames.Length > 0) {
                    remoteFrame = remoteFrames[0];
                }
            }

            return FloatLocalPreview(localFrame, remoteFrame, videoLayout, localConnectionId);
        }

        public static bool FloatLocalPreview(Layout layout, VideoLayout videoLayout, string localConnectionId, string viewId) {
            LayoutFrame localFrame = null;
            LayoutFrame remoteFrame = null;

            if (layout != null) {
                localFrame = layout.LocalFrame;
                var remoteFrames = layout.RemoteFrames;

                if (remoteFrames != null && remoteFrames.Length > 0) {
                    // The loop has no break, so the last frame whose ViewId matches wins. No match
                    // leaves remoteFrame null, and the call then returns false.
                    foreach (var frame in remoteFrames) {
                        var id = frame.ViewId;
                        if (id != null && id.Equals(viewId)) {
                            remoteFrame = frame;
                        }
                    }
                }
            }

            if (layout != null && videoLayout != null) {
                foreach (var userId in videoLayout.Frames.Keys) {
                    var frame = videoLayout.Frames[userId];
                    var bounds = videoLayout.Bounds[userId];

                    // Each frame is transformed against the whole layout size, and then its bounds
                    // against the frame's size. The bounds call reads frame.Width and frame.Height
                    // after the first call has run, so the two calls must stay in this order.
                    // Every key in Frames needs a matching entry in Bounds.
                    LayoutPreset.TransformFrame(frame, layout.Origin, videoLayout.Width, videoLayout.Height);
                    LayoutPreset.TransformFrame(bounds, layout.Origin, frame.Width, frame.Height);
                }
            }

            return FloatLocalPreview(localFrame, remoteFrame, videoLayout, localConnectionId);
        }

        public static bool FloatLocalPreview<T>(Layout layout, VideoLayout videoLayout, string localConnectionId, string viewId, IViewSink<T> localViewSink) {
            if (localViewSink != null && videoLayout != null) {
                // Crop selects Fill scaling for the local view sink and no crop selects Fit; this
                // is applied before the frame is positioned.
                localViewSink.ViewScale = videoLayout.Crop ? LayoutScale.Fill : LayoutScale.Fit;
            }

            return FloatLocalPreview(layout, videoLayout, localConnectionId, viewId);
        }

        /// <summary>
        /// Returns false when either frame is null, or when the video layout has no frame keyed by
        /// the local connection id. With no video layout, the local frame simply takes the remote
        /// frame's full rectangle.
        /// </summary>
        public static bool FloatLocalPreview(LayoutFrame localFrame, LayoutFrame remoteFrame, VideoLayout videoLayout, string localConnectionId) {
            if (localFrame == null || remoteFrame == null) {
                return false;
            }

            if (videoLayout != null) {
                double remoteWidth = remoteFrame.Width;
                double remoteHeight = remoteFrame.Height;
                double remoteRatio = remoteWidth / remoteHeight;
                double layoutWidth = videoLayout.Width;
                double layoutHeight = videoLayout.Height;
                double layoutRatio = layoutWidth / layoutHeight;
                double width = remoteWidth;
                double height = remoteHeight;
                double xOffset = 0;
                double yOffset = 0;

                // Fits the layout's aspect ratio inside the remote frame and centres it. For
                // example, a 1280x720 remote frame (ratio 1.78) and a 640x640 layout (ratio 1)
                // give width 720 and xOffset 280, with height staying 720.
                if (remoteRatio > layoutRatio) {
                    width = remoteHeight * layoutRatio;
                    xOffset = (remoteWidth - width) / 2;
                }
                else {
                    height = remoteWidth / layoutRatio;
                    yOffset = (remoteHeight - height) / 2;
                }

                var frames = videoLayout.Frames;

                foreach (var connectionId in frames.Keys) {
                    if (connectionId == localConnectionId) {
                        var frame = frames[connectionId];

                        // Scales the local tile from layout coordinates to fitted coordinates and
                        // truncates to int. In the example, a tile at 480,480 sized 160x160 lands
                        // at X = remote X + 280 + 540 = remote X + 820, Y = remote Y + 540, with
                        // size 180x180.
                        localFrame.X = remoteFrame.X + (int)(xOffset + (frame.X / layoutWidth * width));
                        localFrame.Y = remoteFrame.Y + (int)(yOffset + (frame.Y / layoutHeight * height));
                        localFrame.Width = (int)(frame.Width / layoutWidth * width);
                        localFrame.Height = (int)(frame.Height / layoutHeight * height);

                        return true;
                    }
                }
            }
            else {
                localFrame.X = remoteFrame.X;
                localFrame.Y = remoteFrame.Y;
                localFrame.Width = remoteFrame.Width;
                localFrame.Height = remoteFrame.Height;

                return true;
            }

            return false;
        }
    }
}

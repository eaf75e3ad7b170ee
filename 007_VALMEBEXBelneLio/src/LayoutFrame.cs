namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A rectangle within a layout, in pixels.
    /// </summary>
    public class LayoutFrame
    {
        /// <summary>
        /// Gets or sets the X coordinate of the left edge.
        /// </summary>
        public int X { get; set; }

        /// <summary>
        /// Gets or sets the Y coordinate of the top edge.
        /// </summary>
        public int Y { get; set; }

        /// <summary>
        /// Gets or sets the width.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Gets or sets the id of the view shown in this frame.
        /// </summary>
        public string ViewId { get; set; }

        /// <summary>
        /// Gets or sets the id of the user whose media is shown in this frame.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the id of the device whose media is shown in this frame.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the id of the client whose media is shown in this frame.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Creates a layout frame.
        /// </summary>
        /// <param name="x">The X coordinate.</param>
        /// <param name="y">The Y coordinate.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        public LayoutFrame(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Determines whether this frame has the same position and size as another.
        /// </summary>
        /// <param name="frame">The other frame.</param>
        public bool IsEquivalent(LayoutFrame frame)
        {
            // Only position and size are compared. ViewId, UserId, DeviceId and ClientId are
            // ignored, and a null frame gives false.
            return frame != null && X == frame.X && Y == frame.Y && Width == frame.Width && Height == frame.Height;
        }

        /// <summary>
        /// Gets the frame in which to draw content of a given size inside a view of a given size.
        /// Contain keeps the whole content visible (centered, letterboxed), Cover fills the view
        /// (centered, overflowing edges cropped) and Stretch fills the view, ignoring the aspect ratio.
        /// </summary>
        /// <param name="scale">The scale mode.</param>
        /// <param name="viewWidth">The view width.</param>
        /// <param name="viewHeight">The view height.</param>
        /// <param name="contentWidth">The content width.</param>
        /// <param name="contentHeight">The content height.</param>
        public static LayoutFrame GetScaledFrame(LayoutScale scale, int viewWidth, int viewHeight, int contentWidth, int contentHeight)
        {
            // Stretch, or any size that is zero or negative, returns the whole view. This also
            // keeps the divisions below from ever dividing by zero.
            if (scale == LayoutScale.Stretch || contentWidth <= 0 || contentHeight <= 0 || viewWidth <= 0 || viewHeight <= 0)
            {
                return new LayoutFrame(0, 0, viewWidth, viewHeight);
            }

            var scaleX = (double)viewWidth / contentWidth;
            var scaleY = (double)viewHeight / contentHeight;
            // Cover takes the larger ratio so the content reaches both view edges; Contain takes
            // the smaller so it fits inside both. E.g. a 640x360 view with 480x480 content gives
            // scaleX 1.333 and scaleY 0.75: Contain yields 360x360 at (140, 0), Cover yields
            // 640x640 at (0, -140).
            var factor = scale == LayoutScale.Cover
                ? (scaleX > scaleY ? scaleX : scaleY)
                : (scaleX < scaleY ? scaleX : scaleY);

            var width = (int)System.Math.Round(contentWidth * factor);
            var height = (int)System.Math.Round(contentHeight * factor);
            // Cover gives negative offsets. Integer division truncates toward zero, so an odd
            // leftover loses half a pixel.
            return new LayoutFrame((viewWidth - width) / 2, (viewHeight - height) / 2, width, height);
        }

        /// <summary>
        /// Serializes a layout frame to JSON.
        /// </summary>
        /// <param name="layoutFrame">The layout frame.</param>
        public static string ToJson(LayoutFrame layoutFrame)
        {
            return JsonSerializer.SerializeObject(layoutFrame, (frame, jsonObject) =>
            {
                jsonObject["x"] = JsonSerializer.SerializeInteger(frame.X);
                jsonObject["y"] = JsonSerializer.SerializeInteger(frame.Y);
                jsonObject["w"] = JsonSerializer.SerializeInteger(frame.Width);
                jsonObject["h"] = JsonSerializer.SerializeInteger(frame.Height);
                // Null ids are left out of the JSON rather than written as null. ViewId is never
                // written.
                if (frame.UserId != null)
                {
                    jsonObject["userId"] = JsonSerializer.SerializeString(frame.UserId);
                }
                if (frame.DeviceId != null)
                {
                    jsonObject["deviceId"] = JsonSerializer.SerializeString(frame.DeviceId);
                }
                if (frame.ClientId != null)
                {
                    jsonObject["clientId"] = JsonSerializer.SerializeString(frame.ClientId);
                }
            });
        }

        /// <summary>
        /// Deserializes a layout frame from JSON.
        /// </summary>
        /// <param name="layoutFrameJson">The JSON.</param>
        public static LayoutFrame FromJson(string layoutFrameJson)
        {
            // Keys that are missing leave 0 for the geometry and null for the ids. Unknown keys
            // are ignored.
            return JsonSerializer.DeserializeObject(layoutFrameJson, () => new LayoutFrame(0, 0, 0, 0), (frame, key, valueJson) =>
            {
                switch (key)
                {
                    // The short keys "x", "y", "w" and "h" must match those written by ToJson.
                    case "x":
                        frame.X = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "y":
                        frame.Y = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "w":
                        frame.Width = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "h":
                        frame.Height = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "userId":
                        frame.UserId = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "deviceId":
                        frame.DeviceId = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "clientId":
                        frame.ClientId = JsonSerializer.DeserializeString(valueJson);
                        break;
                }
            });
        }
    }
}

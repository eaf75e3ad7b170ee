using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents the video layout for presentation in a call or direct connection UI.
    /// </summary>
    public class VideoLayout
    {
        private VideoLayout()
        {
        }

        /// <summary>
        /// Initializes a video layout with the given output width and height.
        /// </summary>
        /// <param name="width">The output width.</param>
        /// <param name="height">The output height.</param>
        public VideoLayout(int width, int height) : this(width, height, null, null)
        {
        }

        /// <summary>
        /// Initializes a video layout with the given output width and height, optionally cropping the output video if the aspect ratio does not match.
        /// </summary>
        /// <param name="width">The output width.</param>
        /// <param name="height">The output height.</param>
        /// <param name="crop">Indicates whether the output video should be cropped if the aspect ratio does not match.</param>
        public VideoLayout(int width, int height, bool crop) : this(width, height, null, null, crop)
        {
        }

        /// <summary>
        /// Initializes a video layout with the given output width and height and the specified frames and bounds.
        /// </summary>
        /// <param name="width">The output width.</param>
        /// <param name="height">The output height.</param>
        /// <param name="frames">The output region frames.</param>
        /// <param name="bounds">The output region bounds.</param>
        public VideoLayout(int width, int height, Dictionary<string, LayoutFrame> frames, Dictionary<string, LayoutFrame> bounds) : this(width, height, frames, bounds, false)
        {
        }

        /// <summary>
        /// Initializes a video layout with the given output width and height and the specified frames and bounds, optionally cropping the output video if the aspect ratio does not match.
        /// </summary>
        /// <param name="width">The output width.</param>
        /// <param name="height">The output height.</param>
        /// <param name="frames">The output region frames.</param>
        /// <param name="bounds">The output region bounds.</param>
        /// <param name="crop">Indicates whether the output video should be cropped if the aspect ratio does not match.</param>
        public VideoLayout(int width, int height, Dictionary<string, LayoutFrame> frames, Dictionary<string, LayoutFrame> bounds, bool crop)
        {
            Width = width;
            Height = height;
            Frames = frames == null ? new Dictionary<string, LayoutFrame>() : frames;
            Bounds = bounds == null ? new Dictionary<string, LayoutFrame>() : bounds;
            Crop = crop;
        }

        private string GetClientKey(string userId, string deviceId, string clientId)
        {
            return string.Format("/u/{0}/d/{1}/c/{2}", userId, deviceId, clientId);
        }

        internal bool Inflate(Channel channel, ClientInfo localClientInfo, ConnectionInfo[] remoteConnectionInfos)
        {
            var remoteConnectionInfosDicitonary = new Dictionary<string, ConnectionInfo>();
            foreach (var remoteConnectionInfo in remoteConnectionInfos)
            {
                remoteConnectionInfosDicitonary[remoteConnectionInfo.Id] = remoteConnectionInfo;
            }

            var regions = new List<VideoLayoutRegion>();
            foreach (var connectionId in Frames.Keys)
            {
                var frame = Frames[connectionId];
                var bounds = Bounds[connectionId];

                var userId = frame.UserId;
                string userAlias = null;
                var deviceId = frame.DeviceId;
                string deviceAlias = null;
                var clientId = frame.ClientId;
                string clientTag = null;
                var clientRoles = new string[] { };
                string clientProtocol = null;
                string connectionTag = null;
                string connectionType = null;

                ConnectionInfo remoteConnectionInfo = null;
                if (remoteConnectionInfosDicitonary.TryGetValue(connectionId, out remoteConnectionInfo))
                {
                    userId = remoteConnectionInfo.UserId;
                    userAlias = remoteConnectionInfo.UserAlias;
                    deviceId = remoteConnectionInfo.DeviceId;
                    deviceAlias = remoteConnectionInfo.DeviceAlias;
                    clientId = remoteConnectionInfo.ClientId;
                    clientTag = remoteConnectionInfo.ClientTag;
                    clientRoles = remoteConnectionInfo.ClientRoles;
                    clientProtocol = remoteConnectionInfo.ClientProtocol;
                    connectionTag = remoteConnectionInfo.Tag;
                    connectionType = remoteConnectionInfo.Type;
                }
                else if (localClientInfo.UserId == frame.UserId && localClientInfo.DeviceId == frame.DeviceId && localClientInfo.Id == frame.ClientId)
                {
                    userId = localClientInfo.UserId;
                    userAlias = localClientInfo.UserAlias;
                    deviceId = localClientInfo.DeviceId;
                    deviceAlias = localClientInfo.DeviceAlias;
                    clientId = localClientInfo.Id;
                    clientTag = localClientInfo.Tag;
                    clientRoles = localClientInfo.Roles;
                    clientProtocol = localClientInfo.Protocol;
                }
                else
                {
                    return false;
                }

                bounds.UserId = userId;
                bounds.DeviceId = deviceId;
                bounds.ClientId = clientId;

                regions.Add(new VideoLayoutRegion(frame, bounds, userId, userAlias, deviceId, deviceAlias, clientId, clientTag, clientRoles, clientProtocol, connectionId, connectionTag, connectionType));
            }

            Regions = regions.ToArray();
            return true;
        }

        /// <summary>
        /// Returns whether or not this instance of a layout is equivalent to the given layout.
        /// </summary>
        /// <param name="videoLayout">A video layout that has been wired for comparison.</param>
        /// <returns>Whether or not the layouts are equivalent.</returns>
        public bool IsEquivalent(VideoLayout videoLayout)
        {
            // size, crop
            if (Width != videoLayout.Width || Height != videoLayout.Height || Crop != videoLayout.Crop || Frames.Count != videoLayout.Frames.Count || Bounds.Count != videoLayout.Bounds.Count)
            {
                return false;
            }

            // count must be equal at this point

            // frames
            foreach (var key in Frames.Keys)
            {
                LayoutFrame wiredFrame = null;
                if (!videoLayout.Frames.TryGetValue(key, out wiredFrame))
                {
                    return false;
                }
                if (!Frames[key].IsEquivalent(wiredFrame))
                {
                    return false;
                }
            }

            // bound
            foreach (var key in Bounds.Keys)
            {
                LayoutFrame wiredFrame = null;
                if (!videoLayout.Bounds.TryGetValue(key, out wiredFrame))
                {
                    return false;
                }
                if (!Bounds[key].IsEquivalent(wiredFrame))
                {
                    return false;
                }
            }

            return true;       
        }

        /// <summary>
        /// Serializes the current instance to a JSON string.
        /// </summary>
        /// <returns>The JSON string.</returns>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes the given object to a JSON string.
        /// </summary>
        /// <param name="videoLayout">The object to serialize.</param>
        /// <returns>The JSON string.</returns>
        public static string ToJson(VideoLayout videoLayout)
        {
            return JsonSerializer.SerializeObject(videoLayout, delegate (VideoLayout vl, Dictionary<string, string> jsonObject)
            {
                jsonObject["w"] = JsonSerializer.SerializeInteger(vl.Width);
                jsonObject["h"] = JsonSerializer.SerializeInteger(vl.Height);
                jsonObject["f"] = JsonSerializer.SerializeDictionary(vl.Frames, LayoutFrame.ToJson);
                jsonObject["b"] = JsonSerializer.SerializeDictionary(vl.Bounds, LayoutFrame.ToJson);
                jsonObject["c"] = JsonSerializer.SerializeBoolean(vl.Crop);
            });
        }

        /// <summary>
        /// Deserializes the given object from a JSON string.
        /// </summary>
        /// <param name="videoLayoutJson">The JSON string.</param>
        /// <returns>The object.</returns>
        public static VideoLayout FromJson(string videoLayoutJson)
        {
            return JsonSerializer.DeserializeObject(videoLayoutJson, () => new VideoLayout(), delegate (VideoLayout videoLayout, string key, string valueJson)
            {
                switch (key)
                {
                    case "w":
                        videoLayout.Width = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "h":
                        videoLayout.Height = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "f":
                        videoLayout.Frames = JsonSerializer.DeserializeDictionary(valueJson, CreateLayoutFrameDictionary, LayoutFrame.FromJson);
                        break;
                    case "b":
                        videoLayout.Bounds = JsonSerializer.DeserializeDictionary(valueJson, CreateLayoutFrameDictionary, LayoutFrame.FromJson);
                        break;
                    case "c":
                        videoLayout.Crop = JsonSerializer.DeserializeBoolean(valueJson).Value;
                        break;
                    default:
                        break;
                }
            });
        }

        private static Dictionary<string, LayoutFrame> CreateLayoutFrameDictionary()
        {
            return new Dictionary<string, LayoutFrame>();
        }

        /// <summary>
        /// Gets the output width.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Gets the output height.
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Gets a dictionary of layout frames, keyed on connection id.
        /// </summary>
        public Dictionary<string, LayoutFrame> Frames { get; private set; }

        /// <summary>
        /// Gets a dictionary of layout frame bounds, keyed on connection id.
        /// </summary>
        public Dictionary<string, LayoutFrame> Bounds { get; private set; }

        /// <summary>
        /// Gets whether or not the output video should be cropped if the aspect ratio does not match.
        /// </summary>
        public bool Crop { get; private set; }

        /// <summary>
        /// Gets the inflated regions of this layout.
        /// </summary>
        public VideoLayoutRegion[] Regions { get; private set; }
    }
}

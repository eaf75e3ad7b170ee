/*
 * Connection settings in which the send and receive state of audio, video and data is stored only
 * in three direction strings. The six Local/Remote Disabled properties are views that read and
 * rewrite those strings through StreamDirectionHelper. ToJson writes the mute flags only when they
 * are true and the other properties only when they are non-null. FromJson starts from the
 * constructor's defaults, so a missing key leaves a direction at sendrecv and a mute flag at
 * false.
 */
namespace VALMEBEX.BelneLio {
	using System.Collections.Generic;
	using System.Text;

	public class ConnectionConfig {
		public bool LocalAudioMuted { get; set; }

		public bool LocalVideoMuted { get; set; }

		/// <summary>
		/// Has no backing field: the getter derives its value from AudioDirection and the setter
		/// replaces AudioDirection. Setting LocalAudioDisabled and then RemoteAudioDisabled
		/// therefore both change the same string.
		/// </summary>
		public bool LocalAudioDisabled {
			get { return StreamDirectionHelper.IsSendDisabled(AudioDirection); }
			set { AudioDirection = StreamDirectionHelper.SetSendDisabled(AudioDirection, value); }
		}

		public bool LocalVideoDisabled {
			get { return StreamDirectionHelper.IsSendDisabled(VideoDirection); }
			set { VideoDirection = StreamDirectionHelper.SetSendDisabled(VideoDirection, value); }
		}

		public bool LocalDataDisabled {
			get { return StreamDirectionHelper.IsSendDisabled(DataDirection); }
			set { DataDirection = StreamDirectionHelper.SetSendDisabled(DataDirection, value); }
		}

		/// <summary>
		/// This is the receive side of the same AudioDirection string, so changing it also changes
		/// the serialized audioDirection key.
		/// </summary>
		public bool RemoteAudioDisabled {
			get { return StreamDirectionHelper.IsReceiveDisabled(AudioDirection); }
			set { AudioDirection = StreamDirectionHelper.SetReceiveDisabled(AudioDirection, value); }
		}

		public bool RemoteVideoDisabled {
			get { return StreamDirectionHelper.IsReceiveDisabled(VideoDirection); }
			set { VideoDirection = StreamDirectionHelper.SetReceiveDisabled(VideoDirection, value); }
		}

		public bool RemoteDataDisabled {
			get { return StreamDirectionHelper.IsReceiveDisabled(DataDirection); }
			set { DataDirection = StreamDirectionHelper.SetReceiveDisabled(DataDirection, value); }
		}

		/// <summary>
		/// The direction strings are the stored state. Assigning one directly also changes what the
		/// matching Local/Remote Disabled getters return.
		/// </summary>
		public string AudioDirection { get; set; }

		public string VideoDirection { get; set; }

		public string DataDirection { get; set; }

		public string Tag { get; set; }

		public EncodingInfo RemoteAudioEncoding { get; set; }

		public EncodingInfo RemoteVideoEncoding { get; set; }

		/// <summary>
		/// Every direction starts as sendrecv. This is also the value that FromJson keeps when a
		/// direction key is absent.
		/// </summary>
		internal ConnectionConfig() {
			AudioDirection = "sendrecv";
			VideoDirection = "sendrecv";
			DataDirection = "sendrecv";
		}

		public virtual string ToJson() {
			return ToJson(this);
		}

		public static string ToJson(ConnectionConfig connectionConfig) {
			return JsonSerializer.SerializeObject<ConnectionConfig>(connectionConfig, delegate (ConnectionConfig config, Dictionary<string, string>  dict) {
				// False is never written, and FromJson reads a missing key as the constructor
				// default of false, so the round trip still holds.
				if (config.LocalAudioMuted == true) {
					dict["localAudioMuted"] = JsonSerializer.SerializeBoolean(config.LocalAudioMuted);
				}
				if (config.LocalVideoMuted == true) {
					dict["localVideoMuted"] = JsonSerializer.SerializeBoolean(config.LocalVideoMuted);
				}
				if (config.AudioDirection != null) {
					dict["audioDirection"] = JsonSerializer.SerializeString(config.AudioDirection);
				}
				if (config.VideoDirection != null) {
					dict["videoDirection"] = JsonSerializer.SerializeString(config.VideoDirection);
				}
				if (config.DataDirection != null) {
					dict["dataDirection"] = JsonSerializer.SerializeString(config.DataDirection);
				}
				if (config.Tag != null) {
					dict["tag"] = JsonSerializer.SerializeString(config.Tag);
				}				
				if (config.RemoteAudioEncoding != null) {
					// The nested object is turned into JSON text by EncodingInfo.ToJson, and that
					// text is stored as the value.
					dict["remoteAudioEncoding"] = EncodingInfo.ToJson(config.RemoteAudioEncoding);
				}
				if (config.RemoteVideoEncoding != null) {
					dict["remoteVideoEncoding"] = EncodingInfo.ToJson(config.RemoteVideoEncoding);
				}
			});
		}

		public static ConnectionConfig FromJson(string connectionConfigJson) {
			return JsonSerializer.DeserializeObject<ConnectionConfig>(connectionConfigJson, delegate {
				return new ConnectionConfig();
			}, delegate (ConnectionConfig config, string key, string value) {
				switch (key) {
					case "localAudioMuted":
						// The nullable result is unwrapped with .Value because the property is a
						// plain bool; if DeserializeBoolean returns null, .Value throws
						// InvalidOperationException.
						config.LocalAudioMuted = JsonSerializer.DeserializeBoolean(value).Value;
						break;
					case "localVideoMuted":
						config.LocalVideoMuted = JsonSerializer.DeserializeBoolean(value).Value;
						break;
					case "audioDirection":
						// The direction text is stored as read, with no check against known
						// direction values.
						config.AudioDirection = JsonSerializer.DeserializeString(value);
						break;
					case "videoDirection":
						config.VideoDirection = JsonSerializer.DeserializeString(value);
						break;
					case "dataDirection":
						config.DataDirection = JsonSerializer.DeserializeString(value);
						break;
					case "tag":
						config.Tag = JsonSerializer.DeserializeString(value);
						break;					
					case "remoteAudioEncoding":
						config.RemoteAudioEncoding = EncodingInfo.FromJson(value);
						break;
					case "remoteVideoEncoding":
						config.RemoteVideoEncoding = EncodingInfo.FromJson(value);
						break;
				}
			});
		}
	}
}

/*
 * Server connection of the Mcu type. Its offer message carries the layout zone and priority
 * whenever either is set, and it accepts every media direction.
 */
namespace VALMEBEX.BelneLio {
	public class McuConnection : ServerConnection {

        internal McuConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> send, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId)
			: base(sharedLock, null, applicationId, channelId, userId, deviceId, clientId, send, ConnectionType.Mcu, audioStream, videoStream, dataStream, mediaId) {          
		}

		protected override Message DoCreateOfferMessage(SessionDescription offer) {
			// If only one of zone or priority is set, the other is passed along as it stands.
			if (LayoutZone != null || LayoutPriority != null) {
				return Message.CreateMcuOfferMessage(LayoutZone, LayoutPriority, Tag, offer.ToJson());
			}
			else {
				return Message.CreateMcuOfferMessage(Tag, offer.ToJson());
			}            
		}

	    protected override bool IsMediaDirectionAllowed(string direction) {
	        return true;
	    }

    }
}

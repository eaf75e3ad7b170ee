/*
 * Pairs a Message with the callback that receives its ClientResponse.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal class ClientRequest : Dynamic {

		public Message Message {
			get;
			set;
		}

		public Action1<ClientResponse> Callback {
			get;
			set;
		}
	}
}

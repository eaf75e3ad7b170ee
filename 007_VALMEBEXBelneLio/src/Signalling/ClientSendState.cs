/*
 * Tracks one send: its requests, a lookup of requests by string key, and whether it is a stream.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Signalling {

	internal class ClientSendState {

		public ClientRequest[] Requests {
			get;
			set;
		}

		public Dictionary<string, ClientRequest> RequestMapping {
			get;
			set;
		}

		public bool IsStream {
			get;
			set;
		}
	}
}

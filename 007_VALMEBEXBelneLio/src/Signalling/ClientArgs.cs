/*
 * Abstract base for event arguments that carry the Client they concern.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal abstract class ClientArgs {

		public Client Client {
			get;
			set;
		}
	}
}

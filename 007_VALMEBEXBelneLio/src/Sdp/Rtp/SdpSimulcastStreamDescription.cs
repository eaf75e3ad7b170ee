/*
 * Pairs a simulcast direction with a non-empty array of streams. The constructor checks its
 * arguments, and the private Direction setter then accepts only the tokens defined by
 * SimulcastDirection.
 */
namespace VALMEBEX.BelneLio.Sdp.Rtp {
	using System;

	public class SimulcastStreamDescription {
		private string _Direction;

		public string Direction {
			get {
				return _Direction;
			}
			// Only "send" or "recv" pass, compared by exact case-sensitive equality; anything else
			// throws with the value in the message.
			private set {
				if (!DirectionIsValid (value)) {
					throw new System.Exception (string.Format ("Simulcast stream description 'direction' cannot be '{0}'.", value));
				}
				_Direction = value;
			}
		}

		private bool DirectionIsValid (string direction) {
			string[] validDirections = new string[] { SimulcastDirection.Send, SimulcastDirection.Receive };
			foreach (var validDirection in validDirections) {
				if (direction == validDirection) {
					return true;
				}
			}
			return false;
		}

		public SimulcastStream[] Streams { get; private set; }

		/// <summary>
		/// Null is checked here before the setter runs, so a null direction gets its own message
		/// instead of the setter's.
		/// </summary>
		public SimulcastStreamDescription (string direction, SimulcastStream[] streams)
			: base () {
			if (direction == null) {
				throw new System.Exception ("Simulcast stream description 'direction' cannot be null.");
			}
			if (streams == null) {
				throw new System.Exception ("Simulcast stream description 'streams' cannot be null.");
			}
			if (streams.Length == 0) {
				throw new System.Exception ("Simulcast stream description requires at least one stream.");
			}
			Direction = direction;
			Streams = streams;
		}
	}
}

/*
 * Pipeline element state: persistence, deactivation, disabling, pausing, muting, a label and a
 * Destroy that returns a bool.
 */
namespace VALMEBEX.BelneLio {

	public interface IMediaElement : IElement {

		bool Persistent { get; }

		bool Deactivated { get; set; }

		bool Disabled { get; }

		bool Paused { get; }

		string Label { get; }

		bool Muted { get; set; }

		bool Destroy();
	}
}

/*
 * Audio stream contract that adds on/off switches for four named codecs and DTMF tone handling,
 * with events for tones received and sent.
 */
namespace VALMEBEX.BelneLio {

	public interface IAudioStream : IMediaStream, IStream {

		bool OpusDisabled { get; set; }

		bool G722Disabled { get; set; }

		bool PcmuDisabled { get; set; }

		bool PcmaDisabled { get; set; }

		/// <summary>
		/// Receiving and sending each have two events: one carrying a tone and a separate one for
		/// tone changes.
		/// </summary>
		event Action1<BelneLio.Dtmf.Tone> OnReceiveDtmfTone;

		event Action1<BelneLio.Dtmf.Tone> OnReceiveDtmfToneChange;

		event Action1<BelneLio.Dtmf.Tone> OnSendDtmfTone;

		event Action1<BelneLio.Dtmf.Tone> OnSendDtmfToneChange;

		/// <summary>
		/// Inserts one tone and returns a bool; InsertDtmfTones below takes an array for a sequence
		/// of tones.
		/// </summary>
		bool InsertDtmfTone(VALMEBEX.BelneLio.Dtmf.Tone dtmfTone);

		bool InsertDtmfTones(VALMEBEX.BelneLio.Dtmf.Tone[] dtmfTones);

	}
}

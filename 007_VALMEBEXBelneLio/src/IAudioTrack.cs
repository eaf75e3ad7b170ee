/*
 * Audio track adding gain, volume and a level event paired with an interval setting.
 */
namespace VALMEBEX.BelneLio {

	public interface IAudioTrack : IMediaTrack {

		event Action1<double> OnLevel;

		int LevelInterval { get; set; }

		double Gain { get; set; }

		double Volume { get; set; }

	}
}

/*
 * Stream that holds an array of data channels of type TDataChannel plus stream info.
 */
namespace VALMEBEX.BelneLio {

	public interface IDataStream<TDataChannel> : IStream {

		TDataChannel[] Channels { get; }

		DataStreamInfo Info { get; }

	}
}

using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents an input collection.
	/// </summary>

	public class IVideoInputCollection : IMediaInputCollection<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, IVideoInputCollection>
	{
		/// <summary>
		/// Creates a new instance of [IVideoInputCollection].
		/// </summary>
		public IVideoInputCollection(IVideoOutput output)
			: base(output)
		{
		}

		/// <summary>
		/// ToArray returns a copy, so changes to the array do not touch the list.
		/// </summary>
		protected override IVideoInput[] ArrayFromList(List<IVideoInput> list)
		{
			return list.ToArray();
		}

		/// <summary>
		/// The new collection shares this Output, so its add and remove callbacks link inputs to
		/// the same output.
		/// </summary>
		protected override IVideoInputCollection CreateCollection()
		{
			return new IVideoInputCollection(Output);
		}
	}
}

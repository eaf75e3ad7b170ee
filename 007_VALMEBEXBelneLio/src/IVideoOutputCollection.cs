using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents an output collection.
	/// </summary>

	public class IVideoOutputCollection : IMediaOutputCollection<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, IVideoOutputCollection>
	{
		/// <summary>
		/// Creates a new instance of [IVideoOutputCollection].
		/// </summary>
		public IVideoOutputCollection(IVideoInput input)
			: base(input)
		{
		}

		/// <summary>
		/// ToArray returns a copy, so changes to the array do not touch the list.
		/// </summary>
		protected override IVideoOutput[] ArrayFromList(List<IVideoOutput> list)
		{
			return list.ToArray();
		}

		/// <summary>
		/// The new collection shares this Input, so its add and remove callbacks link outputs to
		/// the same input.
		/// </summary>
		protected override IVideoOutputCollection CreateCollection()
		{
			return new IVideoOutputCollection(Input);
		}
	}
}

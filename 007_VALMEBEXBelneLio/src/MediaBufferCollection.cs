namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base media buffer collection.
	/// </summary>
	/// <typeparam name="TBuffer">The media buffer type parameter.</typeparam>
	/// <typeparam name="TBufferCollection">The actual collection type parameter.</typeparam>
	/// <typeparam name="TFormat">The buffer format type parameter.</typeparam>
	public abstract class MediaBufferCollection<TBuffer, TBufferCollection, TFormat> : Collection<TBuffer, TBufferCollection>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
	{
	}
}

/*
 * Bundles a Promise<Channel> with a channel id, token and timestamp; the constructor sets all four
 * properties, which stay publicly settable.
 */
namespace VALMEBEX.BelneLio
{
	class ChannelJoinInfo
	{
		public Promise<Channel> Promise
		{
			get;
			set;
		}

		public string Token
		{
			get;
			set;
		}

		public string ChannelId
		{
			get;
			set;
		}

		public long Timestamp
		{
			get;
			set;
		}

		/// <summary>
		/// Argument order differs from property order: channelId comes before token.
		/// </summary>
		public ChannelJoinInfo(Promise<Channel> promise, string channelId, string token, long timestamp)
		{
			Promise = promise;
			ChannelId = channelId;
			Token = token;
			Timestamp = timestamp;
		}
  }
}

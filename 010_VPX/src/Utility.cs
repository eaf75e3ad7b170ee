/*
 * Checks that each codec pair works by encoding and then decoding one black frame.
 */
using System;

namespace VALMEBEX.BelneLio.Vpx
{
	public class Utility
	{
		public static bool Initialize() 
		{
			var result1 = Initialize(new Vp8.Encoder(), new Vp8.Decoder());
			var result2 = Initialize(new Vp9.Encoder(), new Vp9.Decoder());

			// Both pairs run before the results are combined, so a Vp8 failure still tries Vp9.
			return result1 && result2;
		}

		private static bool Initialize(Encoder encoder, Decoder decoder)
		{
			try
			{
				// The encoded output feeds the decoder, and any exception returns false.
				var buffer = encoder.ProcessBuffer(VideoBuffer.CreateBlack(160, 120, VideoFormat.I420Name)).WaitForResult();
				encoder.Destroy();
				decoder.ProcessBuffer(buffer).WaitForResult();
				decoder.Destroy();
			}
			catch (Exception ex)
			{
				Log.Error("Could not initialize Vpx Encoder.", ex);
				return false;
			}

			return true;
		}

	}
}

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Marks the bounds of one pass of a long-running loop, so that objects a pass leaves behind
	/// can be released at its end. On .NET the garbage collector reclaims them, so there is
	/// nothing to drain at the end of a pass.
	/// </summary>
	public class ManagedAutoReleasePool {

		/// <summary>
		/// Opens a loop pass.
		/// </summary>
		public void LoopBegin() {
			// the garbage collector owns the objects; no pool to open
		}

		/// <summary>
		/// Closes the loop pass opened by <see cref="LoopBegin"/>.
		/// </summary>
		public void LoopEnd() {
			// the garbage collector owns the objects; no pool to drain
		}

	}
}

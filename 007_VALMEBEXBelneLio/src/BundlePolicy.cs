namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// How the streams of a connection are bundled onto shared transports (RFC 8843, JSEP bundle policies).
	/// </summary>
	public enum BundlePolicy
	{
		/// <summary>One transport per media type; streams of a type share it.</summary>
		Balanced = 1,
		/// <summary>Every stream keeps its own transport until the remote peer accepts bundling.</summary>
		MaxCompatibility = 2,
		/// <summary>All streams share one transport.</summary>
		MaxBundle = 3,
		/// <summary>No bundling: no group attribute is offered or answered.</summary>
		Disabled = 4
	}
}

/*
 * Internal-only contract with a single settable LocalMuted flag.
 */
namespace VALMEBEX.BelneLio {

	internal interface IMediaStreamMediaDescriptionRequirementsBase {

		bool LocalMuted { get;set;}

	}

}

/*
 * Base identity shared by pipeline elements: an id, a settable external id and a pipeline JSON
 * string.
 */
namespace VALMEBEX.BelneLio {

	public interface IElement {

		string Id { get; }

		string ExternalId { get; set; }

		string PipelineJson { get; }

	}
}

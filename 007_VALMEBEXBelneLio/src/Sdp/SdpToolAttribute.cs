/*
 * Wraps an SDP tool attribute whose value is the tool text, stored and written unchanged. A null
 * tool is refused, including one passed through FromAttributeValue, because that path calls the
 * same constructor.
 */
namespace VALMEBEX.BelneLio.Sdp {
	public class ToolAttribute : Attribute {
		public string Tool { get; private set; }

		public ToolAttribute (string tool)
			: base () {
			this.AttributeType = AttributeType.ToolAttribute;

			if (tool == null) {
				throw new System.Exception ("tool cannot be null.");
			}

			Tool = tool;
			MultiplexingCategory = AttributeCategory.Normal;
		}

		public static ToolAttribute FromAttributeValue (string value) {
			return new ToolAttribute (value);
		}

		protected override string GetAttributeValue () {
			return Tool;
		}
	}
}

using System;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=group".
	/// </summary>
	public class GroupAttribute : Attribute {
		public string[] Ids { get; private set; }
		public GroupSemanticsType Semantics { get; private set; }

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="type">A value from <see cref="GroupSemanticsType"/> representing the grouping semantics type.</param>
		/// <param name="ids">An array of strings representing the identifiers of the media streams in the group.</param>
		public GroupAttribute(GroupSemanticsType type, string[] ids) {
			Semantics = type;
			Ids = ids;
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.GroupAttribute;
			MultiplexingCategory = AttributeCategory.Normal;
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static GroupAttribute FromAttributeValue(string value) {
			// The first token is the semantics and the rest are stream identifiers. For example,
			// "BUNDLE 0 1" gives Bundling with ids "0" and "1", and a lone "BUNDLE" gives no ids.
			var valueSplit = value.Split(new char[] { ' ' });

			string semanticsTypeString = valueSplit[0];
			GroupSemanticsType semanticsType = GroupSemanticsType.Unknown;
			string[] ids = new string[valueSplit.Length - 1];


			if (semanticsTypeString == "BUNDLE") {
				semanticsType = GroupSemanticsType.Bundling;
			} else if (semanticsTypeString == "FID") {
				semanticsType = GroupSemanticsType.FlowIdentification;
			} else if (semanticsTypeString == "LS") {
				semanticsType = GroupSemanticsType.LipSynchronization;
			} else {
				semanticsType = GroupSemanticsType.Unknown;
			}

			for (int i = 1; i < valueSplit.Length; ++i) {
				ids[i-1] = valueSplit[i];
			}

			return new GroupAttribute(semanticsType, ids);
		}

		protected override string GetAttributeValue() {
			string value = "";

			// Unknown semantics is written as an empty token. "FOO a b" therefore comes out as " a
			// b".
			if (Semantics == GroupSemanticsType.Bundling) {
				value = "BUNDLE";
			} else if (Semantics == GroupSemanticsType.FlowIdentification) {
				value = "FID";
			} else if (Semantics == GroupSemanticsType.LipSynchronization) {
				value = "LS";
			} else {
				value = "";
			}

			foreach(string id in Ids) {
				value += " ";
				value += id;
			}

			return value;
		}
	}
}

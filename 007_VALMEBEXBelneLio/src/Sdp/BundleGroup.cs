/*
 * Gathers media descriptions into one group of the given semantics type, keeping each one's
 * identification tag in Mids in insertion order. BundleOnly turns true once any added description
 * is bundle-only and never resets, and both array properties return fresh copies.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Respresents an SDP bundle group.
	/// </summary>
	public class BundleGroup {

		public bool BundleOnly { get; private set; }

		public MediaDescription TaggedMSection { get; set; }

		private List<MediaDescription> _MediaDescriptions = new List<MediaDescription>();
		public MediaDescription[] MediaDescriptions {
			get {
				return _MediaDescriptions.ToArray();
			}
		}

		/// <summary>
		/// The description is stored, and may become TaggedMSection, before the identifier check,
		/// so a throw here leaves it in MediaDescriptions with no tag in Mids.
		/// </summary>
		public void AddMediaDescription(MediaDescription mediaDescription) {
			_MediaDescriptions.Add(mediaDescription);
			if(TaggedMSection == null) {
				TaggedMSection = mediaDescription;
			}

			var attr = mediaDescription.GetMediaStreamIdentifierAttribute();
			if (attr == null) {
				throw new System.Exception("SDP Media Stream Identifier Attribute missing for media description in bundle group.");
			}

			_Mids.Add(attr.IdentificationTag);
			if (mediaDescription.BundleOnly) {
				BundleOnly = true;
			}
		}

		private List<string> _Mids = new List<string>();
		public string[] Mids {
			get {
				return _Mids.ToArray();
			}
		}
		
		public GroupSemanticsType GroupType { get; private set; }

		public BundleGroup(GroupSemanticsType groupType) {
			GroupType = groupType;
		}
	}
}

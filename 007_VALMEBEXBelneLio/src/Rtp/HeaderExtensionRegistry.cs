/*
 * Keeps the mapping between RTP header extension types and their numeric ids, together with the
 * direction each one may be used in. Two dictionaries, one keyed by type and one by id, hold the
 * same element objects and are only changed together under a private lock. Directions are computed
 * from a policy, the stream's direction and a locally requested direction. Entries are created by
 * registering, adjusted by Update, replaced wholesale by Populate, or merged from another registry
 * by Unify. The Enabled properties answer whether a type may be sent or received.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Rtp {
	internal class HeaderExtensionRegistry {
		static ILog _Log = Log.GetLogger(typeof(HeaderExtensionRegistry));

		object _Lock = new object();

		static int minIdValue = 1;

		/// <summary>
		/// Ids are kept at or below 14, and searches start at 1; id 0 is read as padding by the
		/// element parser.
		/// </summary>
		static int maxIdValue = 14;

		/// <summary>
		/// Returned by RegisteredIdForRtpHeaderExtensionType when the type has no entry.
		/// </summary>
		public const int Unset = -1;

		Dictionary<HeaderExtensionType, HeaderExtensionRegistryElement> _TypeRegistry = new Dictionary<HeaderExtensionType, HeaderExtensionRegistryElement>();

		Dictionary<int, HeaderExtensionRegistryElement> _IntRegistry = new Dictionary<int, HeaderExtensionRegistryElement>();

		public int RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType type) {
			HeaderExtensionRegistryElement element = null;
			lock (_Lock) {
				_TypeRegistry.TryGetValue(type, out element);
			}
			if (element != null) {
				return element.Id;
			}
			return Unset;
		}

		/// <summary>
		/// Unregistered ids map to Unknown, which the element parser still decodes as an unknown
		/// element.
		/// </summary>
		public HeaderExtensionType RegisteredTypeForRtpHeaderExtensionId(int id) {
			HeaderExtensionRegistryElement element = null;
			lock(_Lock) {
				_IntRegistry.TryGetValue(id, out element);		
			}
			if (element != null) {
				return element.Type;
			} else {
				return HeaderExtensionType.Unknown;
			}
		}

		public bool RtpHeaderExtensionAbsTimeRecvEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.AbsSendTime, false);
			}
		}

		public bool RtpHeaderExtensionAbsTimeSendEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.AbsSendTime, true);
			}
		}

		public bool RtpHeaderExtensionTransportWideCCRecvEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.TransportWideCC, false);
			}
		}

		public bool RtpHeaderExtensionTransportWideCCSendEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.TransportWideCC, true);
			}
		}

		public bool RtpHeaderExtensionSdesMidRecvEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.SdesMid, false);
			}
		}

		public bool RtpHeaderExtensionSdesMidSendEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.SdesMid, true);
			}
		}

		public bool RtpHeaderExtensionRtpStreamIdRecvEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.SdesRtpStreamId, false);
			}
		}

		public bool RtpHeaderExtensionRtpStreamIdSendEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.SdesRtpStreamId, true);
			}
		}

		public bool RtpHeaderExtensionRepairedRtpStreamIdRecvEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.SdesRepairedRtpStreamId, false);
			}
		}

		public bool RtpHeaderExtensionRepairedRtpStreamIdSendEnabled {
			get {
				return HeaderExtensionEnabled(HeaderExtensionType.SdesRepairedRtpStreamId, true);
			}
		}				

		/// <summary>
		/// A type with no entry is disabled. Unset counts as enabled in both directions, while
		/// Inactive enables neither.
		/// </summary>
		private bool HeaderExtensionEnabled(HeaderExtensionType type, bool sendDirection) {
			HeaderExtensionRegistryElement element = null;
			lock (_Lock) {
				_TypeRegistry.TryGetValue(type, out element);
			}
			if (element != null) {
				if (sendDirection) {
					return element.Direction == StreamDirection.SendOnly || element.Direction == StreamDirection.SendReceive || element.Direction == StreamDirection.Unset;
				} else {
					return element.Direction == StreamDirection.ReceiveOnly || element.Direction == StreamDirection.SendReceive || element.Direction == StreamDirection.Unset;
				}
			}
			return false;			
		}

		public HeaderExtensionRegistry() {
			Clear();
		}

		/// <summary>
		/// Registers all five supported types in a fixed order on an empty registry, so they
		/// receive ids 1 to 5: AbsSendTime 1, SdesMid 2, SdesRtpStreamId 3, SdesRepairedRtpStreamId
		/// 4, TransportWideCC 5. A type whose computed direction is Inactive still gets an entry.
		/// </summary>
		public HeaderExtensionRegistry(HeaderExtensionRegistryArgs args) : this() {
			StreamDirection direction = args.StreamDirection;
			var absoluteSendTimeDirection = CalculateRtpHeaderDirectionRegistryEntry(args.AbsoluteSenderTimePolicy, direction, args.AbsoluteSenderTimeDirection);
			Register(HeaderExtensionType.AbsSendTime, absoluteSendTimeDirection, HeaderAbsSendTime.FormalName);
			var sdesMidDirection = CalculateRtpHeaderDirectionRegistryEntry(args.SdesMidPolicy, direction, args.SdesMidDirection);
			Register(HeaderExtensionType.SdesMid, sdesMidDirection, "urn:ietf:params:rtp-hdrext:sdes:mid");
			var sdesRtpStreamIdDirection = CalculateRtpHeaderDirectionRegistryEntry(args.SdesRtpStreamIdPolicy, direction, args.SdesRtpStreamIdDirection);
			Register(HeaderExtensionType.SdesRtpStreamId, sdesRtpStreamIdDirection, "urn:ietf:params:rtp-hdrext:sdes:rtp-stream-id");
			var sdesRepairedRtpStreamIdDirection = CalculateRtpHeaderDirectionRegistryEntry(args.SdesRepairedRtpStreamIdPolicy, direction, args.SdesRepairedRtpStreamIdDirection);
			Register(HeaderExtensionType.SdesRepairedRtpStreamId, sdesRepairedRtpStreamIdDirection, "urn:ietf:params:rtp-hdrext:sdes:repaired-rtp-stream-id");
			var transportWideCCDirection = CalculateRtpHeaderDirectionRegistryEntry(args.TransportWideCCPolicy, direction, args.TransportWideCCDirection);
			Register(HeaderExtensionType.TransportWideCC, transportWideCCDirection, "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01");
		}

		public void Clear() {
			lock (_Lock) {
				_TypeRegistry.Clear();
				_IntRegistry.Clear();
			}
		}

		/// <summary>
		/// Recomputes each type's direction from the arguments and applies it through the per-type
		/// Update. That Update adds missing types and changes the direction of existing ones
		/// without touching their ids.
		/// </summary>
		public void Update(HeaderExtensionRegistryArgs args) {
			StreamDirection direction = args.StreamDirection;

			var absoluteSendTimeDirection = CalculateRtpHeaderDirectionRegistryEntry(args.AbsoluteSenderTimePolicy, direction, args.AbsoluteSenderTimeDirection);
			if (absoluteSendTimeDirection != StreamDirection.Unset) {
				Update(HeaderExtensionType.AbsSendTime, absoluteSendTimeDirection, HeaderAbsSendTime.FormalName);
			}

			var sdesMidDirection = CalculateRtpHeaderDirectionRegistryEntry(args.SdesMidPolicy, direction, args.SdesMidDirection);
			if (sdesMidDirection != StreamDirection.Unset) {
				Update(HeaderExtensionType.SdesMid, sdesMidDirection, "urn:ietf:params:rtp-hdrext:sdes:mid");
			}

			var sdesRtpStreamIdDirection = CalculateRtpHeaderDirectionRegistryEntry(args.SdesRtpStreamIdPolicy, direction, args.SdesRtpStreamIdDirection);
			if (sdesRtpStreamIdDirection != StreamDirection.Unset) {
				Update(HeaderExtensionType.SdesRtpStreamId, sdesRtpStreamIdDirection, "urn:ietf:params:rtp-hdrext:sdes:rtp-stream-id");
			}

			var sdesRepairedDirection = CalculateRtpHeaderDirectionRegistryEntry(args.SdesRepairedRtpStreamIdPolicy, direction, args.SdesRepairedRtpStreamIdDirection);
			if (sdesRepairedDirection != StreamDirection.Unset) {
				Update(HeaderExtensionType.SdesRepairedRtpStreamId, sdesRepairedDirection, "urn:ietf:params:rtp-hdrext:sdes:repaired-rtp-stream-id");
			}

			var transportWideCCDirection = CalculateRtpHeaderDirectionRegistryEntry(args.TransportWideCCPolicy, direction, args.TransportWideCCDirection);
			if (transportWideCCDirection != StreamDirection.Unset) {
				Update(HeaderExtensionType.TransportWideCC, transportWideCCDirection, "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01");
			}
		}

		/// <summary>
		/// Ids stay stable here: an existing entry only has its direction changed, with Unset
		/// stored as Inactive, and no entry is removed. A missing type is registered only when a
		/// direction is given.
		/// </summary>
		public void Update(HeaderExtensionType type, StreamDirection direction, String uri) {
			HeaderExtensionRegistryElement element = null;
			lock (_Lock) {
				if (!_TypeRegistry.TryGetValue(type, out element)) {
					if (direction != StreamDirection.Unset) {
						Register(type, direction, uri);
					}
				} else {
					if (direction != StreamDirection.Unset) {
						element.Direction = direction;
					} else {
						element.Direction = StreamDirection.Inactive;
					}
				}
			}
		}

		/// <summary>
		/// Starts the search for a free id at 1.
		/// </summary>
		public void Register(HeaderExtensionType type, StreamDirection direction, String uri) {
			Register(type, direction, uri, minIdValue);
		}

		/// <summary>
		/// The requested id is kept when it is free and not above 14; otherwise the search restarts
		/// from 1 and moves up to the first free id. Example: with ids 1 and 2 taken, a request for
		/// 2 restarts at 1 and ends at 3. Registering a type a second time throws, as does running
		/// past id 14.
		/// </summary>
		public void Register(HeaderExtensionType type, StreamDirection direction, String uri, int id) {
			lock (_Lock) {
				if (_IntRegistry.ContainsKey(id) || id > maxIdValue) {
					id = minIdValue;
				}
				if (_TypeRegistry.ContainsKey(type)) {
					throw new Exception(String.Format("Attempted to add RTP Header Extension Type {0} but it already exists in the local registry.", type.ToString()));
				}
				bool acceptableIdFound = false;
				while (!acceptableIdFound) {
					if (_IntRegistry.ContainsKey(id)) {
						if (++id > maxIdValue) {
							String errMsg = "Ability to register more than 14 RTP Header Extensions is not yet implemented.";
							throw new Exception(errMsg);
						}
					} else {
						acceptableIdFound = true;
					}
				}

				var element = new HeaderExtensionRegistryElement(id, type, direction, uri);
				// Both dictionaries get the same element object, so a direction change made
				// through one is seen through the other.
				_IntRegistry.Add(id, element);
				_TypeRegistry.Add(type, element);
			}
		}

		/// <summary>
		/// Returns a new array holding the registered element objects themselves, so setting
		/// Direction on one changes this registry's entry.
		/// </summary>
		public HeaderExtensionRegistryElement[] ObtainRegisteredEntries() {
			HeaderExtensionRegistryElement[] elements = null;
			lock (_Lock) {
				elements = new HeaderExtensionRegistryElement[_IntRegistry.Count];
				int i = 0;
				foreach (HeaderExtensionRegistryElement element in _IntRegistry.Values) {
					elements[i] = element;
					i++;
				}
			}
			return elements;
		}

		internal int NumberOfNegotiatedExtensions {
			get {
				int numberOfNegotiatedExtensions = 0;
				lock (_Lock) {
					numberOfNegotiatedExtensions = _IntRegistry.Count;
				}
				return numberOfNegotiatedExtensions;
			}
		}

		/// <summary>
		/// Clear takes the same lock again, which Monitor allows on the same thread. Each
		/// negotiated entry is registered with its own id where that id is free and not above 14.
		/// </summary>
		internal void Populate(HeaderExtensionRegistryElement[] elements) {
			lock (_Lock) {
				Clear();
				foreach (HeaderExtensionRegistryElement element in elements) {
					Register(element.Type, element.Direction, element.Uri, element.Id);
				}
			}
		}

		/// <summary>
		/// Example: policy not Disabled, stream SendOnly, header direction Unset. Send is allowed
		/// and receive is blocked by the stream direction, giving SendOnly.
		/// </summary>
		public static StreamDirection CalculateRtpHeaderDirectionRegistryEntry(MediaHeaderExtensionPolicy policy, StreamDirection streamDirection, StreamDirection localHeaderDirection) {
			bool send = HeaderExtensionRegistry.RtpHeaderExtensionDirectionOK(policy, streamDirection, localHeaderDirection, true);
			bool recv = HeaderExtensionRegistry.RtpHeaderExtensionDirectionOK(policy, streamDirection, localHeaderDirection, false);
			return HeaderExtensionRegistry.ConvertToHeaderExtensionDirection(send, recv);
		}

		/// <summary>
		/// A header direction of SendReceive or Unset allows both ways, and a one-way direction
		/// allows only its own way. A Disabled policy, or a one-way stream in the other direction,
		/// overrides the local choice and returns false.
		/// </summary>
		private static bool RtpHeaderExtensionDirectionOK(MediaHeaderExtensionPolicy policy, StreamDirection streamDirection, StreamDirection headerExtensionDirection, bool send) {
			bool locallyEnabled = headerExtensionDirection == StreamDirection.SendReceive || headerExtensionDirection == StreamDirection.Unset;
			StreamDirection streamDirectionOpposite = StreamDirection.ReceiveOnly;
			if (send) {
				locallyEnabled = locallyEnabled || headerExtensionDirection == StreamDirection.SendOnly;
			} else {
				streamDirectionOpposite = StreamDirection.SendOnly;
				locallyEnabled = locallyEnabled || headerExtensionDirection == StreamDirection.ReceiveOnly;
			}
			if (policy == MediaHeaderExtensionPolicy.Disabled || streamDirectionOpposite == streamDirection) {
				return false; // if the policy for the header is disabled we simply advertise the SDP is not even sent/recv
			}
			return locallyEnabled;
		}

		/// <summary>
		/// Never returns Unset; with neither direction allowed the result is Inactive.
		/// </summary>
		private static StreamDirection ConvertToHeaderExtensionDirection(bool send, bool receive) {
			if (send && receive) {
				return StreamDirection.SendReceive;
			} else if (send) {
				return StreamDirection.SendOnly;
			} else if (receive) {
				return StreamDirection.ReceiveOnly;
			}
			return StreamDirection.Inactive;
		}

		/// <summary>
		/// Merges another registry's entries into this one, matching by id. A new id is added only
		/// if its type is not already registered under another id, and an id holding a different
		/// type keeps this registry's entry. A matching entry has its direction widened to cover
		/// both.
		/// </summary>
		internal void Unify(HeaderExtensionRegistry otherRegistry) {
			lock (_Lock) {
				var otherElements = otherRegistry.ObtainRegisteredEntries();
				foreach (HeaderExtensionRegistryElement element in otherElements) {
					int id = element.Id;
					HeaderExtensionRegistryElement thisElement = null;
					var exists = _IntRegistry.TryGetValue(id, out thisElement);

					if (!exists) {
						// This doesn't exist by ID in this so we'll add it, unless its type is already registered.
						if (!_TypeRegistry.ContainsKey(element.Type)) {
							Register(element.Type, element.Direction, element.Uri, element.Id);
						}
					} else if (element.Type != thisElement.Type) {
						// We have a conflict between the element id's in both.
						// We will keep what we already have.
						_Log.Debug("Encountered a conflict trying to unify two RTP Header Extension registries. Will keep the entry from the tagged m-section of the SDP.");
					} else {
						// This element type exists elsewhere in the other registry.
						// We will take the appropriate actions depending on the combination of directions.
						// This code will more or less ensure that the current registry has all the info it needs to be able to send and/or receive the Header Extensions it advertises.
						if (element.Direction == StreamDirection.SendReceive) {
							// The merged direction is the union: this ReceiveOnly plus the other's
							// SendOnly becomes SendReceive, and an Inactive or Unset entry takes
							// the other's one-way direction. An Inactive or Unset direction on the
							// other side changes nothing.
							thisElement.Direction = StreamDirection.SendReceive;
						} else if (element.Direction == StreamDirection.SendOnly) {
							if (thisElement.Direction == StreamDirection.ReceiveOnly) {
								thisElement.Direction = StreamDirection.SendReceive;
							} else if (thisElement.Direction == StreamDirection.Inactive || thisElement.Direction == StreamDirection.Unset) {
								thisElement.Direction = StreamDirection.SendOnly;
							}
						} else if (element.Direction == StreamDirection.ReceiveOnly) {
							if (thisElement.Direction == StreamDirection.SendOnly) {
								thisElement.Direction = StreamDirection.SendReceive;
							} else if (thisElement.Direction == StreamDirection.Inactive || thisElement.Direction == StreamDirection.Unset) {
								thisElement.Direction = StreamDirection.ReceiveOnly;
							}
						}
					}
				}
			}
		}
	}
}

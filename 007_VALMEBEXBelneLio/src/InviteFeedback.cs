/*
 * Holds an invited participant's feedback (protocol, user id, state, reason) and converts it to
 * and from a JSON object. ToJson gives JsonSerializer a callback that writes each non-null string
 * under its key, and always writes state as text produced by SerializeState. FromJson has
 * JsonSerializer build an empty instance through the private constructor, then feeds each
 * key/value pair to a switch that sets the matching property, with DeserializeState turning the
 * state text back into an enum. The two state maps mirror each other, so a new InvitationState
 * member must be added to both for a round trip to keep it. The setters are private, so after
 * construction only FromJson's callback can change values.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Class representing feedback from an invited participant.
    /// </summary>
    public class InviteFeedback
    {
        /// <summary>
        /// The invitation protocol.
        /// </summary>
        public string Protocol { get; private set; }

        /// <summary>
        /// The user id of the invited participant.
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// The invitation state.
        /// </summary>
        public InvitationState State { get; private set; }

        /// <summary>
        /// The reason specified for the current invitation state.
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// This is the factory FromJson hands to the deserializer. Strings start null and State
        /// starts at its default enum value until keys are read.
        /// </summary>
        private InviteFeedback()
        { }

        /// <summary>
        /// Values are stored exactly as given, with no checks. A null string is kept, and ToJson
        /// later omits its key.
        /// </summary>
        public InviteFeedback(string userId, string protocol, InvitationState state, string reason)
        {
            UserId = userId;
            Protocol = protocol;
            State = state;
            Reason = reason;
        }

        /// <summary>
        /// Converts this instance to it's JSON representation.
        /// </summary>
        public string ToJson()
        {
            // The instance form defers to the static overload, so both produce identical JSON.
            return ToJson(this);
        }

		/// <summary>
		/// Converts a InviteFeedback instance to it's JSON represenation.
		/// </summary>
		public static string ToJson(InviteFeedback feedback)
        {
            // The callback receives the instance and the dictionary that becomes the JSON object;
            // each entry's value is already JSON-encoded text.
            return JsonSerializer.SerializeObject(feedback, delegate (InviteFeedback config, Dictionary<string, string> dict)
            {
                // Null protocol, user id or reason are left out instead of written, so FromJson on
                // the result leaves those properties null too.
                if (config.Protocol != null)
                {
                    dict["protocol"] = JsonSerializer.SerializeString(config.Protocol);
                }
                if (config.UserId != null)
                {
                    dict["userId"] = JsonSerializer.SerializeString(config.UserId);
                }
                if (config.Reason != null)
                {
                    dict["reason"] = JsonSerializer.SerializeString(config.Reason);
                }
                // State is written unconditionally. A member SerializeState does not list comes
                // out as "unknown", which DeserializeState has no case for, so it reads back as
                // InvitationState.Unknown through its default branch.
                dict["state"] = JsonSerializer.SerializeString(SerializeState(config.State));
            });
        }

		/// <summary>
		/// Converts a JSON representation to it's corresponding InviteFeedback instance.
		/// </summary>
		public static InviteFeedback FromJson(string feedbackJson)
        {
            // The first delegate supplies the empty object, and the second is called once per key
            // found in the JSON.
            return JsonSerializer.DeserializeObject<InviteFeedback>(feedbackJson, delegate ()
            {
                return new InviteFeedback();
            }, delegate (InviteFeedback feedback, string key, string value)
            {
                // Unrecognised keys fall through the switch and are ignored. A missing "state" key
                // leaves State at its default enum value.
                switch (key)
                {
                    case "protocol":
                        feedback.Protocol = JsonSerializer.DeserializeString(value);
                        break;
                    case "userId":
                        feedback.UserId = JsonSerializer.DeserializeString(value);
                        break;
                    case "state":
                        // The value is first decoded as a JSON string, then mapped to the enum.
                        feedback.State = DeserializeState(JsonSerializer.DeserializeString(value));
                        break;
                    case "reason":
                        feedback.Reason = JsonSerializer.DeserializeString(value);
                        break;
                }
            });
        }

        /// <summary>
        /// Maps wire text to the enum by exact, case-sensitive match. "Pending", "unknown" or null
        /// all reach the default and give Unknown.
        /// </summary>
        private static InvitationState DeserializeState(string state)
        {
            switch (state)
            {
                case "pending":
                    return InvitationState.Pending;
                case "proceeding":
                    return InvitationState.Proceeding;
                case "sent":
                    return InvitationState.Sent;
                case "cancelled":
                    return InvitationState.Cancelled;
                case "cancelling":
                    return InvitationState.Cancelling;
                case "rejected":
                    return InvitationState.Rejected;
                case "accepted":
                    return InvitationState.Accepted;
                case "notFound":
                    return InvitationState.NotFound;
                case "busy":
                    return InvitationState.Busy;
                case "noResponse":
                    return InvitationState.NoResponse;
                case "invalid":
                    return InvitationState.Invalid;
                case "alreadyInvited":
                    return InvitationState.AlreadyInvited;
                // This branch also catches null, since a switch on a null string goes to default.
                default:
                    return InvitationState.Unknown;
            }
        }

        /// <summary>
        /// This is the reverse of DeserializeState, producing the camelCase text written under
        /// "state".
        /// </summary>
        private static string SerializeState(InvitationState state)
        {
            switch (state)
            {
                case InvitationState.Pending:
                    return "pending";
                case InvitationState.Proceeding:
                    return "proceeding";
                case InvitationState.Sent:
                    return "sent";
                case InvitationState.Cancelled:
                    return "cancelled";
                case InvitationState.Cancelling:
                    return "cancelling";
                case InvitationState.Rejected:
                    return "rejected";
                case InvitationState.Accepted:
                    return "accepted";
                case InvitationState.NotFound:
                    return "notFound";
                case InvitationState.Busy:
                    return "busy";
                case InvitationState.NoResponse:
                    return "noResponse";
                case InvitationState.Invalid:
                    return "invalid";
                case InvitationState.AlreadyInvited:
                    return "alreadyInvited";
                // Unknown and any unlisted member both serialize as "unknown".
                default:
                    return "unknown";
            }
        }
    }
}

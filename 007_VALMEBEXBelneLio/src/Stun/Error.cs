/*
 * Maps between STUN numeric error codes and the library's typed errors, in both directions.
 * CreateStunError turns the code from a received error response into the matching error object,
 * taking extra data such as nonce, realm, alternate server, unknown attributes or ICE role values
 * from that response when one is given. StunCode goes the other way through GetStunCode, so an
 * error can be written back into an ERROR-CODE attribute, which the server's
 * CreateExceptionResponse relies on.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
	/// <summary>
	/// An error reported by a STUN/TURN peer (an ERROR-CODE attribute), or to be reported to one.
	/// </summary>
	public class Error : BelneLio.Error
	{
		public Error(ErrorCode code, string message)
			: base(code, message)
		{
		}

		/// <summary>
		/// The STUN error code (RFC 5389, 5766, 6062, 6156, 8445) for this error, or 0 if it has none.
		/// </summary>
		public int StunCode
		{
			// Yields 0 for codes with no STUN counterpart; ErrorCodeAttribute's public constructor
			// rejects 0 by throwing, so such an error cannot be put into a response.
			get { return GetStunCode(Code); }
		}

		/// <summary>
		/// Creates the error that matches the STUN error code in a response, or null if the code is unknown.
		/// </summary>
		public static Error CreateStunError(int errorCode, Message response)
		{
			// A null response is allowed: every attribute lookup below is guarded, and the errors
			// are then built with null extras.
			var errorCodeAttribute = response == null ? null : response.GetErrorCode();
			// An empty reason phrase becomes null, so each error type can supply its own default
			// text, as the 431 case and BadRequestError.GetDescription do.
			var reason = errorCodeAttribute == null || string.IsNullOrEmpty(errorCodeAttribute.Reason) ? null : errorCodeAttribute.Reason;

			// For example, 438 with a response carrying NONCE and REALM yields a StaleNonceError
			// holding the reason, the nonce and the realm.
			switch (errorCode)
			{
				case 300:
					return new TryAlternateStunError(reason, response == null ? null : response.GetAlternateServer());
				case 400:
					return new BadRequestError(reason);
				case 401:
					return new UnauthorizedStunError(response == null ? null : response.GetNonce(), response == null ? null : response.GetRealm(), reason);
				case 403:
					return new Turn.ForbiddenError(reason);
				case 405:
					return new Turn.MobilityForbiddenError(reason);
				case 420:
					return new UnknownAttributeError(reason, response == null ? null : response.GetUnknownAttributes());
				case 430:
					return new StaleCredentialsError(reason);
				case 431:
					return new Error(ErrorCode.StunIntegrityCheckFailure, reason ?? "Server responded with 431 Integrity Check Failure.");
				case 432:
					return new MissingUsernameError(reason);
				case 437:
					return new Turn.AllocationMismatchError(reason);
				case 438:
					return new StaleNonceError(reason, response == null ? null : response.GetNonce(), response == null ? null : response.GetRealm());
				case 440:
					return new Turn.AddressFamilyNotSupportedError(reason);
				case 441:
					return new Turn.WrongCredentialsError(reason);
				case 442:
					return new Turn.UnsupportedTransportProtocolError(reason);
				case 443:
					return new Turn.PeerAddressFamilyMismatchError(reason);
				case 446:
					return new Turn.ConnectionAlreadyExistsError(reason);
				case 447:
					return new Turn.ConnectionTimeoutOrFailureError(reason);
				case 486:
					return new Turn.AllocationQuotaReachedError(reason);
				case 487:
					return new Ice.RoleConflictError(reason, response == null ? null : response.GetIceControlled(), response == null ? null : response.GetIceControlling());
				case 500:
					return new ServerError(reason);
				case 508:
					return new Turn.InsufficientCapacityError(reason);
			}
			// Any code not listed, such as 499, gives null, so callers must handle getting no
			// error object back.
			return null;
		}

		/// <summary>
		/// Lists the STUN numbers for the ErrorCode values that have one; these are the same
		/// numbers CreateStunError switches on.
		/// </summary>
		private static int GetStunCode(ErrorCode code)
		{
			switch (code)
			{
				case ErrorCode.StunTryAlternate:
					return 300;
				case ErrorCode.StunBadRequest:
					return 400;
				case ErrorCode.StunUnauthorized:
					return 401;
				case ErrorCode.StunTurnForbidden:
					return 403;
				case ErrorCode.StunTurnMobilityForbidden:
					return 405;
				case ErrorCode.StunUnknownAttribute:
					return 420;
				case ErrorCode.StunStaleCredentials:
					return 430;
				case ErrorCode.StunIntegrityCheckFailure:
					return 431;
				case ErrorCode.StunMissingUsername:
					return 432;
				case ErrorCode.StunTurnAllocationMismatch:
					return 437;
				case ErrorCode.StunStaleNonce:
					return 438;
				case ErrorCode.StunAddressFamilyNotSupported:
					return 440;
				case ErrorCode.StunTurnWrongCredentials:
					return 441;
				case ErrorCode.StunTurnUnsupportedTransportProtocol:
					return 442;
				case ErrorCode.StunTurnPeerAddressFamilyMismatch:
					return 443;
				case ErrorCode.StunTurnConnectionAlreadyExists:
					return 446;
				case ErrorCode.StunTurnConnectionTimeoutOrFailure:
					return 447;
				case ErrorCode.StunTurnAllocationQuotaReached:
					return 486;
				case ErrorCode.StunIceRoleConflict:
					return 487;
				case ErrorCode.StunServerError:
					return 500;
				case ErrorCode.StunTurnInsufficientCapacity:
					return 508;
			}
			// Every other ErrorCode falls through to 0, meaning no STUN code.
			return 0;
		}
	}
}

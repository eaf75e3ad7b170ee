using VALMEBEX.BelneLio.Sdp;
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a BelneLio security token.
	/// </summary>
	public class Token {

		/// <summary>
		/// Verify and Parse log through this logger to say why they returned false or null.
		/// </summary>
		private static ILog _log = Log.GetLogger(typeof(Token));

		/// <summary>
		/// The HMAC SHA-256 algorithm used for signing the token.
		/// </summary>
		public static string HmacSha256Algorithm { get { return "HS256"; } }

		/// <summary>
		/// The RSA SHA-256 algorithm used for signing the token.
		/// </summary>
		public static string RsaSha256Algorithm { get { return "RS256"; } }

		/// <summary>
		/// The default expiration time of a token, relative to when the token is generated.
		/// </summary>
		public static int DefaultExpiry { get { return 120; } }

		/// <summary>
		/// The algorithm used for signing the token. Must be either HS256 or RS256. Use the static HmacSha256Algorithm and RsaSha256Algorithm to obtain the currently supported algorithms.
		/// </summary>
		public string Algorithm { get; private set; }

		/// <summary>
		/// The token type. Use the static properties in TokenType to obtain the currently supported token types.
		/// </summary>
		public string Type { get; private set; }

		/// <summary>
		/// Represents the time at which the token was issued.
		/// </summary>
		public DateTime IssuedAt { get; private set; }

		/// <summary>
		/// The time when the token expires. This is set to a DefaultExpiry seconds after the token is generated.
		/// </summary>
		public Nullable<DateTime> ExpirationTime { get; private set; }

		/// <summary>
		/// The API service ID.
		/// </summary>
		public string ApiServiceId { get; private set; }

		/// <summary>
		/// The media server ID.
		/// </summary>
		public string MediaServerId { get; private set; }

		/// <summary>
		/// The web socket media server ID.
		/// </summary>
		public string WebSocketMediaServerId { get; private set; }

		/// <summary>
		/// The connector ID.
		/// </summary>
		public string ConnectorId { get; private set; }

		/// <summary>
		/// The recording monitor ID.
		/// </summary>
		public string RecordingMonitorId { get; private set; }

		/// <summary>
		/// The recording mover ID.
		/// </summary>
		public string RecordingMoverId { get; private set; }

		/// <summary>
		/// The recording muxer ID.
		/// </summary>
		public string RecordingMuxerId { get; private set; }

		/// <summary>
		/// The application ID.
		/// </summary>
		public string ApplicationId { get; private set; }

		/// <summary>
		/// The user ID.
		/// </summary>
		public string UserId { get; private set; }

		/// <summary>
		/// The device ID.
		/// </summary>
		public string DeviceId { get; private set; }

		/// <summary>
		/// The client ID.
		/// </summary>
		public string ClientId { get; private set; }

		/// <summary>
		/// The client roles.
		/// </summary>
		public string[] ClientRoles { get; private set; }

		/// <summary>
		/// The region where requests for this token can be serviced. Typically, the value of this property will be
		/// prefixed to the domain you provide to the client when connecting to BelneLio, so the client will
		/// first attempt to connect to the regional host.
		/// </summary>
		public string Region { get; private set; }

		/// <summary>
		/// The channel claims.
		/// </summary>
		public ChannelClaim[] ChannelClaims { get; private set; }


		/// <summary>
		/// Gets the first claim in this token's ChannelClaims. Will return null if there is no claim.
		/// </summary>
		public ChannelClaim ChannelClaim { 
			// Only the first claim is returned. Both a null and an empty ChannelClaims give null.
			get {
				ChannelClaim[] channelClaims = this.ChannelClaims;
				if (channelClaims != null && channelClaims.Length > 0) {
					return channelClaims[0];
				} else {
					return null;
				}
			}
		}

		/// <summary>
		/// These three fields are filled only by Parse and hold the exact encoded parts that Verify
		/// recomputes against. Generated tokens are returned as strings, so Parse is the only shown
		/// way a Token instance leaves this class.
		/// </summary>
		private string _HeaderBase64;

		private string _PayloadBase64;

		private string _SignatureBase64;

		/// <summary>
		/// Every token, whether generated or parsed, starts with IssuedAt as the current UTC time
		/// and an expiry DefaultExpiry seconds later. For example, a token created at 12:00:00 UTC
		/// expires at 12:02:00 UTC unless an overload replaces ExpirationTime.
		/// </summary>
		private Token() {
			this.IssuedAt = DateTime.UtcNow;
			this.ExpirationTime = this.IssuedAt.AddSeconds(Token.DefaultExpiry);
		}

		/// <summary>
		/// Generates an event token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateEventToken(string applicationId, string sharedSecret) {
			return Token.GetEventToken(applicationId).Sign(sharedSecret);
		}

		/// <summary>
		/// Generates an event token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">Expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateEventToken(string applicationId, string sharedSecret, DateTime expirationTime) {
			Token eventToken = Token.GetEventToken(applicationId);
			// The given time replaces the constructor default before signing. Nothing checks it,
			// so a time already in the past produces a token that Verify rejects.
			eventToken.ExpirationTime = expirationTime;
			return eventToken.Sign(sharedSecret);
		}

		private static Token GetEventToken(string applicationId) {
			// An event token carries only its type and application ID, plus the default issue and
			// expiry times.
			return new Token {
				Type = TokenType.Event,
				ApplicationId = applicationId,
			};
		}

		/// <summary>
		/// Generates a client register token for the given application.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string channelId, string sharedSecret) {
			// The Client overloads pass client.Id as the client ID and client.Roles as the roles.
			// A null client throws here, before any token is built.
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelId, sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string[] channelIds, string sharedSecret) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelIds, sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, ChannelClaim[] channelClaims, string sharedSecret) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelClaims, sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string channelId, string sharedSecret) {
			return Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelId).Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, ChannelClaim[] channelClaims, string sharedSecret) {
			return Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, channelClaims).Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string[] channelIds, string sharedSecret) {
			return Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelIds).Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, ChannelClaim[] channelClaims, string sharedSecret) {
			return Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelClaims).Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and with a default region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string channelId, string sharedSecret, DateTime expirationTime) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelId, sharedSecret, expirationTime);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and with a default region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string[] channelIds, string sharedSecret, DateTime expirationTime) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelIds, sharedSecret, expirationTime);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and with a default region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, ChannelClaim[] channelClaims, string sharedSecret, DateTime expirationTime) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelClaims, sharedSecret, expirationTime);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and with a default region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string channelId, string sharedSecret, DateTime expirationTime) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelId);
			// ExpirationTime must be assigned before Sign, because Sign serializes the payload at
			// that moment. Changes made after signing are not reflected in the returned string.
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and with a default region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string[] channelIds, string sharedSecret, DateTime expirationTime) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelIds);
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and with a default region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, ChannelClaim[] channelClaims, string sharedSecret, DateTime expirationTime) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelClaims);
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string channelId, string sharedSecret, string region) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelId, sharedSecret, region);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string[] channelIds, string sharedSecret, string region) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelIds, sharedSecret, region);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, ChannelClaim[] channelClaims, string sharedSecret, string region) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelClaims, sharedSecret, region);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string channelId, string sharedSecret, string region) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelId);
			// Only the region overloads set Region. All other overloads leave it null, so "region"
			// is omitted from their payloads.
			token.Region = region;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string[] channelIds, string sharedSecret, string region) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelIds);
			token.Region = region;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, ChannelClaim[] channelClaims, string sharedSecret, string region) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelClaims);
			token.Region = region;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string channelId, string sharedSecret, DateTime expirationTime, string region) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelId, sharedSecret, expirationTime, region);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, string[] channelIds, string sharedSecret, DateTime expirationTime, string region) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelIds, sharedSecret, expirationTime, region);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and region.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(Client client, ChannelClaim[] channelClaims, string sharedSecret, DateTime expirationTime, string region) {
			return Token.GenerateClientRegisterToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, client.Roles, channelClaims, sharedSecret, expirationTime, region);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string channelId, string sharedSecret, DateTime expirationTime, string region) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelId);
			token.Region = region;
			// Region and ExpirationTime are independent, so their order does not matter. Both only
			// need to be set before Sign.
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelIds">The channel IDs for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string[] channelIds, string sharedSecret, DateTime expirationTime, string region) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelIds);
			token.Region = region;
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client register token for the given application with the provided expiration date and region.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="clientRoles">The client roles.</param>
		/// <param name="channelClaims">The channel claims for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <param name="region">The region.</param>
		/// <returns></returns>
		public static string GenerateClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, ChannelClaim[] channelClaims, string sharedSecret, DateTime expirationTime, string region) {
			Token token = Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelClaims);
			token.Region = region;
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}


		private static Token GetClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string channelId) {
			// A null channelId becomes an empty claims array, not null. The payload then carries
			// "channels" as an empty array, whereas a null channelIds array leaves the key out.
			return Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, (channelId == null) ? new ChannelClaim[] { } : new ChannelClaim[] { new ChannelClaim(channelId) });
		}

		private static Token GetClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, string[] channelIds) {
			ChannelClaim[] channelClaims = null;

			// A null channelIds array leaves channelClaims null, so "channels" is omitted from the
			// payload. Entries are converted one by one in order, and duplicates and null entries
			// are passed to ChannelClaim as they are.
			if (channelIds != null) {
				var channelClaimsList = new List<ChannelClaim>();
				foreach (string channelId in channelIds) {
					channelClaimsList.Add(new ChannelClaim(channelId));
				}
				channelClaims = channelClaimsList.ToArray();
			}
			return Token.GetClientRegisterToken(applicationId, userId, deviceId, clientId, clientRoles, channelClaims);
		}

		/// <summary>
		/// The roles and claims arrays are stored by reference, not copied. Sign serializes them
		/// straight after this returns.
		/// </summary>
		private static Token GetClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, string[] clientRoles, ChannelClaim[] channelClaims) {
			return new Token {
				Type = TokenType.Register,
				ApplicationId = applicationId,
				UserId = userId,
				DeviceId = deviceId,
				ClientId = clientId,
				ClientRoles = clientRoles,
				ChannelClaims = channelClaims
			};
		}

		/// <summary>
		/// This overload never sets ClientRoles, so tokens built through it have no "clientRoles"
		/// key in the payload.
		/// </summary>
		private static Token GetClientRegisterToken(string applicationId, string userId, string deviceId, string clientId, ChannelClaim[] channelClaims) {
			return new Token {
				Type = TokenType.Register,
				ApplicationId = applicationId,
				UserId = userId,
				DeviceId = deviceId,
				ClientId = clientId,
				ChannelClaims = channelClaims
			};
		}

		/// <summary>
		/// Generates a client join token for the given application.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelClaim">The channel claim for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(Client client, ChannelClaim channelClaim, string sharedSecret) {
			// Join tokens built from a Client do not include its roles.
			return Token.GenerateClientJoinToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, channelClaim, sharedSecret);
		}

		/// <summary>
		/// Generates a client join token for the given application.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(Client client, string channelId, string sharedSecret) {
			return Token.GenerateClientJoinToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, channelId, sharedSecret);
		}

		/// <summary>
		/// Generates a client join token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="channelClaim">The channel claim for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(string applicationId, string userId, string deviceId, string clientId, ChannelClaim channelClaim, string sharedSecret) {
			return Token.GetClientJoinToken(applicationId, userId, deviceId, clientId, channelClaim).Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client join token for the given application.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(string applicationId, string userId, string deviceId, string clientId, string channelId, string sharedSecret) {
			return Token.GetClientJoinToken(applicationId, userId, deviceId, clientId, channelId).Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client join token for the given application with the provided expiration date.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelClaim">The channel claim for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(Client client, ChannelClaim channelClaim, string sharedSecret, DateTime expirationTime) {
			return Token.GenerateClientJoinToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, channelClaim, sharedSecret, expirationTime);
		}

		/// <summary>
		/// Generates a client join token for the given application with the provided expiration date.
		/// </summary>
		/// <param name="client">The client.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(Client client, string channelId, string sharedSecret, DateTime expirationTime) {
			return Token.GenerateClientJoinToken(client.ApplicationId, client.UserId, client.DeviceId, client.Id, channelId, sharedSecret, expirationTime);
		}

		/// <summary>
		/// Generates a client join token for the given application with the provided expiration date.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="channelClaim">The channel claim for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(string applicationId, string userId, string deviceId, string clientId, ChannelClaim channelClaim, string sharedSecret, DateTime expirationTime) {
			Token token = Token.GetClientJoinToken(applicationId, userId, deviceId, clientId, channelClaim);
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}

		/// <summary>
		/// Generates a client join token for the given application with the provided expiration date.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="channelId">The channel ID for which token is to be generated.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <param name="expirationTime">The expiration time of the token.</param>
		/// <returns></returns>
		public static string GenerateClientJoinToken(string applicationId, string userId, string deviceId, string clientId, string channelId, string sharedSecret, DateTime expirationTime) {
			Token token = Token.GetClientJoinToken(applicationId, userId, deviceId, clientId, channelId);
			token.ExpirationTime = expirationTime;
			return token.Sign(sharedSecret);
		}

		private static Token GetClientJoinToken(string applicationId, string userId, string deviceId, string clientId, string channelId) {
			// Unlike the register path, a null channelId here yields no claims at all, and
			// "channels" is omitted.
			return Token.GetClientJoinToken(applicationId, userId, deviceId, clientId, (channelId == null) ? null : new ChannelClaim(channelId));
		}

		private static Token GetClientJoinToken(string applicationId, string userId, string deviceId, string clientId, ChannelClaim channelClaim) {
			var token = new Token();
			token.Type = TokenType.Join;
			token.ApplicationId = applicationId;
			token.UserId = userId;
			token.DeviceId = deviceId;
			token.ClientId = clientId;
			// A join token carries at most one channel claim. A null claim leaves ChannelClaims
			// null rather than holding an empty array.
			token.ChannelClaims = (channelClaim == null) ? null : new ChannelClaim[] { channelClaim };
			return token;
		}

		/// <summary>
		/// Generates a client web socket access token.
		/// </summary>
		/// <param name="applicationId">The application ID in BelneLio Cloud.</param>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static string GenerateClientWebSocketAccessToken(string applicationId, string userId, string deviceId, string clientId, string sharedSecret) {
			return Token.GetClientWebSocketAccessToken(applicationId, userId, deviceId, clientId).Sign(sharedSecret);
		}

		/// <summary>
		/// This token has no channels, roles or region. No overload takes an expiration time, so it
		/// always gets the DefaultExpiry window.
		/// </summary>
		private static Token GetClientWebSocketAccessToken(string applicationId, string userId, string deviceId, string clientId) {
			return new Token {
				Type = TokenType.WebSocketAccess,
				ApplicationId = applicationId,
				UserId = userId,
				DeviceId = deviceId,
				ClientId = clientId,
			};
		}

		/// <summary>
		/// Verify this token. Note that sharedSecret must correspond to the algorithm used to create the token.
		/// </summary>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public bool Verify(string sharedSecret) {
			// The algorithm is checked first, so an RS256 token is never run through the HMAC
			// computation. Parse accepts RS256 headers, but this method always returns false for
			// them.
			if (this.Algorithm != Token.HmacSha256Algorithm) {
				Token._log.Error("Cannot verify an RS256 token with a shared secret.");
				return false;
			}
			// The signature is checked before expiry. A signature mismatch returns false without
			// logging, while the algorithm and expiry failures are logged.
			if (!this.VerifyBase64(this._SignatureBase64, this._HeaderBase64, this._PayloadBase64, sharedSecret)) {
				return false;
			}
			// The comparison is "<=", so a token whose expiry equals the current UTC time is
			// already rejected. IssuedAt is never checked. The null test only matters if
			// ExpirationTime is null, and no shown path leaves it null.
			if (this.ExpirationTime != null && this.ExpirationTime.Value <= DateTime.UtcNow) {
				Token._log.Error("Token has expired.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Verify the given token. Note that sharedSecret must correspond to the algorithm used to create the token.
		/// </summary>
		/// <param name="tokenString">The token string</param>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		public static bool Verify(string tokenString, string sharedSecret) {
			// A null result from Parse becomes false. Exceptions thrown inside Parse are not
			// caught here.
			Token token = Token.Parse(tokenString);
			if (token == null)  {
				return false;
			}
			return token.Verify(sharedSecret);
		}

		/// <summary>
		/// Parses a BelneLio token from the base-64 token string.
		/// </summary>
		/// <param name="tokenString">BelneLio token string.</param>
		/// <returns></returns>
		public static Token Parse(string tokenString) {
			// A null tokenString throws here. Only a wrong number of dot-separated parts is turned
			// into a null result. A header or payload that fails to decode or validate throws from
			// HeaderFromJson or PayloadFromBase64, so both Parse and the static Verify can throw
			// instead of returning null or false.
			string[] tokenParts = tokenString.Split('.');
			// Exactly three parts are required. "a.b.c" passes, while "a.b" or "a.b.c.d" returns
			// null.
			if (tokenParts.Length != 3) {
				Token._log.Error("Invalid token.");
				return null;
			}

			string headerBase64 = tokenParts[0];
			string algorithm = Token.HeaderFromBase64(headerBase64);

			string payloadBase64 = tokenParts[1];
			Token token = Token.PayloadFromBase64(payloadBase64);
			// Algorithm comes from the header and is assigned after the payload is parsed, because
			// PayloadFromJson creates the Token instance.
			token.Algorithm = algorithm;
			// The signature is recomputed over these stored strings exactly as they arrived (minus
			// CR and LF), not over a re-encoding of the parsed fields. This means verification
			// never depends on the serializer reproducing the same bytes. Removing line breaks
			// lets a token that was wrapped in transit still match the signature computed over the
			// unwrapped text.
			token._HeaderBase64 = tokenParts[0].Replace("\r", "").Replace("\n", "");
			token._PayloadBase64 = tokenParts[1].Replace("\r", "").Replace("\n", "");
			// The signature part keeps any line breaks; it is only ever passed to Base64.Decode.
			token._SignatureBase64 = tokenParts[2];
			return token;
		}

		/// <summary>
		/// Sign this token with the given shared secret.
		/// </summary>
		/// <param name="sharedSecret">The shared secret.</param>
		/// <returns></returns>
		private string Sign(string sharedSecret) {
			// Sign always switches the token to HS256, whatever Algorithm held before. This must
			// happen before HeaderToBase64, which reads Algorithm into the "alg" field.
			this.Algorithm = Token.HmacSha256Algorithm;
			var headerBase64 = this.HeaderToBase64();
			var payloadBase64 = this.PayloadToBase64();
			var signatureBase64 = this.SignBase64(headerBase64, payloadBase64, sharedSecret);
			// The result has the form header.payload.signature, the same three-part shape Parse
			// splits on.
			return string.Format("{0}.{1}.{2}", headerBase64, payloadBase64, signatureBase64);
		}

		private string SignBase64(string headerBase64, string payloadBase64, string sharedSecret) {
			var signatureBuffer = this.ComputeSignature(headerBase64, payloadBase64, sharedSecret);
			// Trailing "=" padding is removed from the signature only. The header and payload
			// strings are emitted by Base64.Encode as they are.
			return Base64.EncodeBuffer(signatureBuffer).TrimEnd('=');
		}

		private DataBuffer ComputeSignature(string headerBase64, string payloadBase64, string sharedSecret) {
			// The HMAC key is the UTF-8 bytes of sharedSecret. The message is the two encoded
			// strings joined by a dot. For example, a header "abc" and payload "def" sign the text
			// "abc.def". Any change to how the header or payload strings are produced changes
			// every signature.
			return MacContextBase.Compute(MacType.HmacSha256, DataBuffer.Wrap(Utf8.Encode(sharedSecret)), DataBuffer.Wrap(Utf8.Encode(string.Format("{0}.{1}", headerBase64, payloadBase64))));
		}

		private bool VerifyBase64(string signatureBase64, string headerBase64, string payloadBase64, string sharedSecret) {
			var signature = Base64.Decode(signatureBase64);
			var computedSignatureBuffer = this.ComputeSignature(headerBase64, payloadBase64, sharedSecret);
			// This length check must come before the loop, because the loop reads
			// computedSignatureBuffer at every index of signature. A decoded signature of any
			// other length is rejected without comparing bytes.
			if (signature.Length != computedSignatureBuffer.Length) {
				return false;
			}
			var diff = 0;
			// The loop always runs over every byte and folds each difference into diff with OR,
			// rather than returning at the first mismatch. This way the time taken does not depend
			// on where the first differing byte sits. diff ends at zero only when every pair of
			// bytes matched.
			for (var a = 0; a < signature.Length; ++a) {
				diff |= signature[a] ^ computedSignatureBuffer.Read8(a);
			}
			return diff == 0;
		}

		private string HeaderToBase64() {
			return Token.HeaderToBase64(this.Algorithm);
		}

		private static string HeaderToBase64(string algorithm) {
			// The header JSON is UTF-8 encoded and then Base64 encoded. HeaderFromBase64 reverses
			// these steps in the opposite order.
			var headerJsonBuffer = Utf8.Encode(Token.HeaderToJson(algorithm));
			return Base64.Encode(headerJsonBuffer);
		}

		private static string HeaderFromBase64(string headerBase64) {
			// This decodes the raw part, with any line breaks still in it. The stripped copy is
			// kept only for signature checking.
			return Token.HeaderFromJson(Utf8.Decode(Base64.Decode(headerBase64)));
		}

		private string HeaderToJson() {
			return Token.HeaderToJson(this.Algorithm);
		}

		private static string HeaderToJson(string algorithm) {
			var headerJsonObject = new Dictionary<string, string> {
				{ "alg", algorithm },
				{ "typ", "JWT" }
			};
			// The header always holds exactly two entries: the algorithm and the fixed type "JWT"
			// that HeaderFromJson insists on.
			return JsonSerializer.SerializeDictionary(headerJsonObject, value => JsonSerializer.SerializeString(value));
		}

		private static string HeaderFromJson(string headerJson) {
			var headerDict = JsonSerializer.DeserializeDictionary(headerJson, () => new Dictionary<string, string>(), valueJson => JsonSerializer.DeserializeString(valueJson));
			// Header problems throw instead of being logged. Both "alg" and "typ" must be present,
			// "alg" must be HS256 or RS256, and "typ" must be exactly "JWT".
			if (!headerDict.ContainsKey("alg"))
				throw new Exception("Token header is missing 'alg'.");
			if (!headerDict.ContainsKey("typ"))
				throw new Exception("Token header is missing 'typ'.");

			var algorithm = headerDict["alg"];
			if (algorithm != Token.HmacSha256Algorithm && algorithm != Token.RsaSha256Algorithm)
				throw new Exception(string.Format("Token header contains unrecognized 'alg' ({0}).", algorithm));
			var type = headerDict["typ"];
			if (type != "JWT")
				throw new Exception(string.Format("Token header contains unrecognized 'typ' ({0}).", type));
			return algorithm;
		}

		private string PayloadToBase64() {
			return Token.PayloadToBase64(this);
		}

		private static string PayloadToBase64(Token token) {
			return Base64.Encode(Utf8.Encode(Token.PayloadToJson(token)));
		}

		private static Token PayloadFromBase64(string payloadBase64) {
			var buffer = Base64.Decode(payloadBase64);
			// A payload that Base64.Decode returns as null is turned into an exception here, so
			// PayloadFromJson never receives a null buffer.
			if (buffer == null)
				throw new Exception("Unable to decode base64.");
			return Token.PayloadFromJson(Utf8.Decode(buffer));
		}

		private string PayloadToJson() {
			return Token.PayloadToJson(this);
		}

		private static string PayloadToJson(Token token) {
			return JsonSerializer.SerializeObject(token, (obj, jsonObject) => {
				// "iat" is always written. Every other claim is written only when non-null, so on
				// parsing, a null field and an absent key are indistinguishable. "exp" is skipped
				// only if ExpirationTime is null.
				jsonObject["iat"] = JsonSerializer.SerializeLong(UnixTimestamp.DateTimeToUnix(token.IssuedAt));
				if (token.ExpirationTime != null)
					jsonObject["exp"] = JsonSerializer.SerializeLong(UnixTimestamp.DateTimeToUnix(token.ExpirationTime.Value));
				if (token.Type != null)
					jsonObject["type"] = JsonSerializer.SerializeString(token.Type);
				if (token.ConnectorId != null)
					jsonObject["connectorId"] = JsonSerializer.SerializeString(token.ConnectorId);
				if (token.MediaServerId != null)
					jsonObject["mediaServerId"] = JsonSerializer.SerializeString(token.MediaServerId);
				if (token.WebSocketMediaServerId != null)
					jsonObject["webSocketMediaServerId"] = JsonSerializer.SerializeString(token.WebSocketMediaServerId);
				if (token.ApiServiceId != null)
					jsonObject["apiServiceId"] = JsonSerializer.SerializeString(token.ApiServiceId);
				if (token.RecordingMonitorId != null)
					jsonObject["recordingMonitorId"] = JsonSerializer.SerializeString(token.RecordingMonitorId);
				if (token.RecordingMoverId != null)
					jsonObject["recordingMoverId"] = JsonSerializer.SerializeString(token.RecordingMoverId);
				if (token.RecordingMuxerId != null)
					jsonObject["recordingMuxerId"] = JsonSerializer.SerializeString(token.RecordingMuxerId);
				if (token.ApplicationId != null)
					jsonObject["applicationId"] = JsonSerializer.SerializeString(token.ApplicationId);
				if (token.UserId != null)
					jsonObject["userId"] = JsonSerializer.SerializeString(token.UserId);
				if (token.DeviceId != null)
					jsonObject["deviceId"] = JsonSerializer.SerializeString(token.DeviceId);
				if (token.ClientId != null)
					jsonObject["clientId"] = JsonSerializer.SerializeString(token.ClientId);
				if (token.Region != null)
					jsonObject["region"] = JsonSerializer.SerializeString(token.Region);
				if (token.ClientRoles != null)
					jsonObject["clientRoles"] = JsonSerializer.SerializeStringArray(token.ClientRoles);
				// ChannelClaims is written as the "channels" key, and PayloadFromJson reads it
				// back from the same key.
				if (token.ChannelClaims != null)
					jsonObject["channels"] = ChannelClaim.ToJsonArray(token.ChannelClaims);
			});
		}

		private static Token PayloadFromJson(string payloadJson) {
			// PayloadFromJson starts from new Token(), so a parsed token begins with IssuedAt set
			// to the parse time and ExpirationTime set to DefaultExpiry seconds after it. Keys the
			// payload lacks keep those values, and keys not named in the switch are ignored. A
			// payload with no "exp" therefore still ends up with a non-null ExpirationTime, 120
			// seconds after parsing.
			return JsonSerializer.DeserializeObject(payloadJson, () => new Token(), (obj, key, valueJson) => {
				switch (key) {
					case "iat":
						var issuedAt = JsonSerializer.DeserializeLong(valueJson);
						if (issuedAt != null) {
							obj.IssuedAt = UnixTimestamp.UnixToDateTime(issuedAt.Value);
						} else {
							// A present "iat" whose value decodes to null becomes
							// DateTime.MinValue. A missing "iat" keeps the parse time from the
							// constructor instead.
							obj.IssuedAt = DateTime.MinValue;
						}
						break;
					case "exp":
						var expirationTime = JsonSerializer.DeserializeLong(valueJson);
						// An "exp" that decodes to null leaves the constructor default in place,
						// so ExpirationTime is not cleared here.
						if (expirationTime != null) {
							obj.ExpirationTime = UnixTimestamp.UnixToDateTime(expirationTime.Value);
						}
						break;
					case "type":
						obj.Type = JsonSerializer.DeserializeString(valueJson);
						break;
					case "connectorId":
						obj.ConnectorId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "mediaServerId":
						obj.MediaServerId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "webSocketMediaServerId":
						obj.WebSocketMediaServerId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "apiServiceId":
						obj.ApiServiceId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "recordingMonitorId":
						obj.RecordingMonitorId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "recordingMoverId":
						obj.RecordingMoverId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "recordingMuxerId":
						obj.RecordingMuxerId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "applicationId":
						obj.ApplicationId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "userId":
						obj.UserId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "deviceId":
						obj.DeviceId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "region":
						obj.Region = JsonSerializer.DeserializeString(valueJson);
						break;
					case "clientId":
						obj.ClientId = JsonSerializer.DeserializeString(valueJson);
						break;
					case "clientRoles":
						obj.ClientRoles = JsonSerializer.DeserializeStringArray(valueJson);
						break;
					case "channels":
						obj.ChannelClaims = ChannelClaim.FromJsonArray(valueJson);
						break;
				}
			});
		}
	}
}

using System.Collections.Generic;
using VALMEBEX.BelneLio.Sdp.Ice;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Encapsulates the results of an ICE/TURN server connectivity test.
	/// </summary>
	public class IceServerTestResult
	{
		/// <summary>
		/// Gets the gathered candidates.
		/// </summary>

		public Candidate[] Candidates { get; private set; }

		/// <summary>
		/// Creates a new instance of [IceServerTestResult].
		/// </summary>
		/// <param name="candidates">The gathered candidates.</param>
		public IceServerTestResult(Candidate[] candidates)
		{
			Candidates = candidates;
		}

		/// <summary>
		/// Gets the gathered host candidates.
		/// </summary>
		public Candidate[] HostCandidates
		{
			get { return GetCandidates(Sdp.Ice.CandidateType.Host); }
		}

		/// <summary>
		/// Gets the gathered peer-reflexive candidates.
		/// </summary>
		public Candidate[] PeerReflexiveCandidates
		{
			get { return GetCandidates(Sdp.Ice.CandidateType.PeerReflexive); }
		}

		/// <summary>
		/// Gets the gathered server-reflexive candidates.
		/// </summary>
		public Candidate[] ServerReflexiveCandidates
		{
			get { return GetCandidates(Sdp.Ice.CandidateType.ServerReflexive); }
		}

		/// <summary>
		/// Gets the gathered relayed candidates.
		/// </summary>
		public Candidate[] RelayedCandidates
		{
			get { return GetCandidates(Sdp.Ice.CandidateType.Relayed); }
		}

		/// <summary>
		/// Filters by SDP candidate type and keeps the original order. Each call returns a new
		/// array, which is empty when nothing matches.
		/// </summary>
		private Candidate[] GetCandidates (string candidateType)
		{
			var list = new List<Candidate>();
			foreach (var candidate in Candidates)
			{
				if (candidate.SdpCandidateAttribute.CandidateType == candidateType)
				{
					list.Add(candidate);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Gets the server addresses discovered by this instance.
		/// </summary>
		/// <param name="port">The port portion to use when constructing each server address.</param>
		public ServerAddress[] GetServerAddresses(int port)
		{
			return GetServerAddresses(port, new string[] { });
		}

		/// <summary>
		/// Gets the server addresses discovered by this instance.
		/// </summary>
		/// <param name="port">The port portion to use when constructing each server address.</param>
		/// <param name="publicIPAddress">The public IP address to use when none could be discovered.</param>
		public ServerAddress[] GetServerAddresses(int port, string publicIPAddress)
		{
			// A null address is treated like no address at all.
			return GetServerAddresses(port, (publicIPAddress == null) ? new string[] { } : new string[] { publicIPAddress });
		}

		/// <summary>
		/// Gets the server addresses discovered by this instance.
		/// </summary>
		/// <param name="port">The port portion to use when constructing each server address.</param>
		/// <param name="publicIPAddresses">The public IP addresses to use when none could be discovered.</param>
		public ServerAddress[] GetServerAddresses(int port, string[] publicIPAddresses)
		{
			// Server-reflexive candidates take precedence. publicIPAddresses is used only when the
			// gatherer found none.
			var serverReflexiveCandidates = ServerReflexiveCandidates;
			if (serverReflexiveCandidates.Length > 0)
			{
				return GetServerAddressesFromServerReflexiveCandidates(port, serverReflexiveCandidates);
			}
			if (publicIPAddresses == null || publicIPAddresses.Length == 0)
			{
				return GetServerAddressesFromHostCandidates(port, HostCandidates);
			}
			else
			{
				return GetServerAddressesFromHostCandidates(port, HostCandidates, publicIPAddresses);
			}
		}

		private ServerAddress[] GetServerAddressesFromServerReflexiveCandidates(int port, Candidate[] serverReflexiveCandidates)
		{
			var ipAddressesByIPAddressRelatedTo = new Dictionary<string, List<string>>();
			foreach (var serverReflexiveCandidate in serverReflexiveCandidates)
			{
				var candidate = serverReflexiveCandidate.SdpCandidateAttribute;
				List<string> ipAddresses = null;
				if (!ipAddressesByIPAddressRelatedTo.TryGetValue(candidate.RelatedAddress, out ipAddresses))
				{
					ipAddresses = new List<string>();
					ipAddressesByIPAddressRelatedTo[candidate.RelatedAddress] = ipAddresses;
				}
				ipAddresses.Add(candidate.ConnectionAddress);
			}
			var serverAddresses = new List<ServerAddress>();
			foreach (var ipAddressRelatedTo in ipAddressesByIPAddressRelatedTo.Keys)
			{
				var publicIPAddresses = ipAddressesByIPAddressRelatedTo[ipAddressRelatedTo];
				serverAddresses.Add(new ServerAddress(ipAddressRelatedTo, port, publicIPAddresses.ToArray()));
			}
			return serverAddresses.ToArray();
		}

		/// <summary>
		/// Every host address is kept, private ones included, and each is paired with the caller's
		/// public addresses.
		/// </summary>
		private ServerAddress[] GetServerAddressesFromHostCandidates(int port, Candidate[] hostCandidates, string[] publicIPAddresses)
		{
			var serverAddresses = new List<ServerAddress>();
			foreach (var hostCandidate in hostCandidates)
			{
				var candidate = hostCandidate.SdpCandidateAttribute;
				serverAddresses.Add(new ServerAddress(candidate.ConnectionAddress, port, publicIPAddresses));
			}
			return serverAddresses.ToArray();
		}

		/// <summary>
		/// Keeps only host addresses that are publicly routable, each serving as its own public
		/// address. The result is empty when every host address is private, reserved, link-local or
		/// loopback.
		/// </summary>
		private ServerAddress[] GetServerAddressesFromHostCandidates(int port, Candidate[] hostCandidates)
		{
			var serverAddresses = new List<ServerAddress>();
			foreach (var hostCandidate in hostCandidates)
			{
				var ipAddress = hostCandidate.SdpCandidateAttribute.ConnectionAddress;
				if (!TransportAddress.IsPrivate(ipAddress) && !TransportAddress.IsReserved(ipAddress) && !TransportAddress.IsLinkLocal(ipAddress) && !TransportAddress.IsLoopback(ipAddress))
				{
					serverAddresses.Add(new ServerAddress(ipAddress, port, new string[] { ipAddress }));
				}
			}
			return serverAddresses.ToArray();
		}
	}
}

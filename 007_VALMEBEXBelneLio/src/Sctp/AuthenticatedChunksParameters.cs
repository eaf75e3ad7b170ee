/*
 * Holds the authentication settings an endpoint offers: whether it supports authenticated chunks,
 * its random value, its HMAC identifiers and the chunk types to authenticate. A separate, freely
 * settable flag records whether authentication is actually used for the association.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    class AuthenticatedChunksParameters
    {
        public bool AuthenticatedChunksSupportedByThisEndpoint { get; internal set; }

        public byte[] Random { get; internal set; }

        public int[] HmacIdentifiers { get; internal set; }

        public byte[] ChunksToBeAuthenticated { get; internal set; }

        public bool SCTPAuthenticatedChunksUsedInThisAssociation { get; set; }

        public AuthenticatedChunksParameters(bool authenticatedChunksSupportedByThisEndpoint, byte[] random, int[] hmacIds, byte[] chunksToBeAuthenticated)
        {
            AuthenticatedChunksSupportedByThisEndpoint = authenticatedChunksSupportedByThisEndpoint;
            Random = random;
            HmacIdentifiers = hmacIds;
            ChunksToBeAuthenticated = chunksToBeAuthenticated;
        }
    }
}

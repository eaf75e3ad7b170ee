/*
 * Checks that register and join tokens keep their claims and verify only against the secret that
 * signed them, and that Parse returns null for text that is not a token.
 */
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class TokenTests
    {
        [Fact]
        public void RegisterAndJoinTokensVerifyOnlyWithTheirSecret()
        {
            var text = Token.GenerateClientRegisterToken("app", "user", "device", "client", new[] { "role" }, "channel", "secret");
            // Parse recovers the claims from the text, and Verify then checks them against a given
            // secret.
            var token = Token.Parse(text);
            Assert.Equal("app", token.ApplicationId);
            Assert.Equal("user", token.UserId);
            Assert.Equal("channel", token.ChannelClaim.Id);
            Assert.True(token.Verify("secret"));
            Assert.False(token.Verify("other secret"));

            var join = Token.GenerateClientJoinToken("app", "user", "device", "client", new ChannelClaim("channel"), "secret");
            // The join token is checked with the static Verify on its raw text, without parsing it
            // first.
            Assert.True(Token.Verify(join, "secret"));
            Assert.False(Token.Verify(join, "other secret"));
            Assert.Null(Token.Parse("not a token"));
        }
    }
}

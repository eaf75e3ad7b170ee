/*
 * Round-trips a ClientInfo through its own ToJson and FromJson and through the JsonNet provider,
 * checking that the fields it set survive both.
 */
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ClientInfoRoundTripsThroughJsonSerializerAndNewtonsoft()
        {
            var info = new ClientInfo("user", "alias", "device", null, "client", "tag", new[] { "a", "b" }, null);
            // CoreCount is set after construction, so a property outside the constructor is
            // checked too.
            info.CoreCount = 4;

            var json = info.ToJson();
            Assert.True(JsonSerializer.IsValidJson(json));
            var back = ClientInfo.FromJson(json);
            Assert.Equal("user", back.UserId);
            Assert.Equal("alias", back.UserAlias);
            Assert.Equal(new[] { "a", "b" }, back.Roles);
            Assert.Equal(4, back.CoreCount);
            // Truncated JSON makes FromJson return null rather than throw.
            Assert.Null(ClientInfo.FromJson("{\"userId\":"));

            var provider = new JsonNet.JsonProvider();
            var viaNewtonsoft = provider.Deserialize<ClientInfo>(provider.Serialize(info));
            Assert.Equal("device", viaNewtonsoft.DeviceId);
            Assert.Equal(new[] { "a", "b" }, viaNewtonsoft.Roles);
        }
    }
}

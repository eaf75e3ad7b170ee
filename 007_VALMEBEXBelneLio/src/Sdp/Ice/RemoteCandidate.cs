/*
 * Models one remote candidate as component ID, connection address and port, and converts it to and
 * from the space-separated text form "component address port".
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Ice
{
    public class RemoteCandidate
    {
        public int ComponentId { get; private set; }

        public string ConnectionAddress { get; private set; }

        public int Port { get; private set; }

        public RemoteCandidate(int componentId, string connectionAddress, int port)
        {
            // Only the address is checked; the component ID and port accept any int.
            if (connectionAddress == null)
            {
                throw new Exception("connectionAddress cannot be null.");
            }

            ComponentId = componentId;
            ConnectionAddress = connectionAddress;
            Port = port;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(ComponentId.ToString());
            stringBuilder.Append(" ");
            stringBuilder.Append(ConnectionAddress);
            stringBuilder.Append(" ");
            stringBuilder.Append(Port.ToString());

            return stringBuilder.ToString();
        }

        public static RemoteCandidate Parse(string s)
        {
            // Expects that three-token form split on single spaces. Fewer tokens throw on
            // indexing, extra tokens are ignored, and a double space yields an empty token.
            var split = s.Split(' ');
            var componentId = ParseAssistant.ParseIntegerValue(split[0]);
            var connectionAddress = split[1];
            var port = ParseAssistant.ParseIntegerValue(split[2]);
            return new RemoteCandidate(componentId, connectionAddress, port);
        }
    }
}

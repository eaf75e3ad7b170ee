namespace VALMEBEX.BelneLio.Signalling
{
    /// <summary>
    /// The setters are internal, so only this assembly fills Sender and Responses.
    /// </summary>
    internal class MessageResponseReceivedArgs
    {
        public object Sender { get; internal set; }

        /// <summary>
        /// The response that was received.
        /// </summary>
        public Message[] Responses { get; internal set; }

        public MessageResponseReceivedArgs()
        {
        }
    }
}

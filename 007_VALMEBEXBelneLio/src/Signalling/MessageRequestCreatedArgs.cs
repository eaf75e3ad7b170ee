namespace VALMEBEX.BelneLio.Signalling
{
    /// <summary>
    /// The setters are internal, so only this assembly fills Sender and Requests.
    /// </summary>
    internal class MessageRequestCreatedArgs
    {
        public object Sender { get; internal set; }

        /// <summary>
        /// The request that was created.
        /// </summary>
        public Message[] Requests { get; internal set; }

        public MessageRequestCreatedArgs()
        {
        }
    }
}

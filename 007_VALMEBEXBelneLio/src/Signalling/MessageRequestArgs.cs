/*
 * Carries what a message request needs: sender, messages, target URL, headers, timeout, retry
 * limit and callbacks around request and response creation. IsBinary decides whether the batch can
 * go out in binary form.
 */
using System.Collections.Specialized;

namespace VALMEBEX.BelneLio.Signalling
{
    internal class MessageRequestArgs : Dynamic
    {
        public object Sender { get; set; }
        public Message[] Messages { get; set; }
        public string Url { get; set; }
        public NameValueCollection Headers { get; set; }
        public int Timeout { get; set; }
        public int MaxRetries { get; set; }
        public Action1<MessageRequestCreatedArgs> OnRequestCreated { get; set; }
        public Action1<MessageRequestArgs> OnCreateHeaders { get; set; }
        public Action1<MessageResponseReceivedArgs> OnResponseReceived { get; set; }
        public Action1<HttpRequestCreatedArgs> OnHttpRequestCreated { get; set; }
        public Action1<HttpResponseReceivedArgs> OnHttpResponseReceived { get; set; }

        public bool IsBinary
        {
            get
            {
                // True only when every message has byte data and none sets DisableBinary to true;
                // an empty batch counts as binary, and a null Messages throws.
                foreach (var message in Messages)
                {
                    if ((message.DisableBinary ?? false) || !message.IsBinary)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        private MessageRequestArgs()
        {
            // Timeout defaults to 15000; the public constructor chains here, so every instance
            // starts with it.
            Timeout = 15000;
        }

        public MessageRequestArgs(NameValueCollection headers)
            : this()
        {
            Headers = headers;
        }
    }
}

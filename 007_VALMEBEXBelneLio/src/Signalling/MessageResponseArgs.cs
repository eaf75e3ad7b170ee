/*
 * Holds the outcome of a message request: parsed messages, headers, status code, text or binary
 * body, any exception and the retry count, linked back to the request arguments that produced it.
 */
using System;
using System.Collections.Specialized;

namespace VALMEBEX.BelneLio.Signalling
{
    internal class MessageResponseArgs : Dynamic
    {
        public Message[] Messages { get; set; }
        public NameValueCollection Headers { get; set; }
        public int StatusCode { get; set; }
        public string TextContent { get; set; }
        public byte[] BinaryContent { get; set; }
        public Exception Exception { get; set; }
        public int Retries { get; set; }
        public MessageRequestArgs RequestArgs { get; set; }

        public MessageResponseArgs(MessageRequestArgs requestArgs)
        {
            RequestArgs = requestArgs;
        }
    }
}

/*
 * Sends HTTP requests through one shared HttpClient and turns the replies into HttpResponseArgs.
 * The blocking and callback-based send methods all run DoSend. DoSend builds an HttpRequestMessage
 * from HttpRequestArgs, copies the headers, calls the OnRequestCreated and OnResponseReceived
 * hooks, and sends with a timeout. It then reads a successful body as either text or bytes,
 * depending on the response Content-Type. Failures caught in DoSend come back as HttpResponseArgs
 * with Exception set, not as thrown exceptions.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace VALMEBEX.BelneLio
{
    public class HttpClientTransfer : HttpTransfer
    {
        /// <summary>
        /// Created once in the static constructor and used by every instance and every call;
        /// Shutdown leaves it open.
        /// </summary>
        private static HttpClient _client;

        static HttpClientTransfer()
        {
            // The handler decompresses gzip and deflate bodies, so the content reads below get
            // decoded data.
            _client = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
            });
            // Requests with a body are sent at once, without waiting for a 100-continue reply
            // first.
            _client.DefaultRequestHeaders.ExpectContinue = false;
        }

        public override HttpResponseArgs SendBinary(HttpRequestArgs requestArgs)
        {
            // Task.Run runs DoSend on the thread pool, so blocking on Result does not wait on a
            // captured synchronization context; an exception that escapes DoSend comes out wrapped
            // in an AggregateException.
            return Task.Run(() => DoSend(requestArgs)).Result;
        }

        public override HttpResponseArgs SendText(HttpRequestArgs requestArgs)
        {
            // Same path as SendBinary: the response Content-Type, not the method called, decides
            // whether text or bytes are returned.
            return Task.Run(() => DoSend(requestArgs)).Result;
        }

        public override void SendBinaryAsync(HttpRequestArgs requestArgs, Action1<HttpResponseArgs> callback)
        {
            // The callback runs after DoSend finishes; a faulted task is reported as an
            // HttpResponseArgs holding the task's AggregateException, so the callback does not
            // receive a thrown exception.
            DoSend(requestArgs).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    callback(new HttpResponseArgs(requestArgs)
                    {
                        Exception = t.Exception
                    });
                    return;
                }

                callback(t.Result);
            });
        }

        public override void SendTextAsync(HttpRequestArgs requestArgs, Action1<HttpResponseArgs> callback)
        {
            DoSend(requestArgs).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    callback(new HttpResponseArgs(requestArgs)
                    {
                        Exception = t.Exception
                    });
                    return;
                }
            
                callback(t.Result);
            });
        }

        /// <summary>
        /// Nothing to release here, since the static client is shared and stays alive.
        /// </summary>
        public override void Shutdown()
        {
        }

        private async Task<HttpResponseArgs> DoSend(HttpRequestArgs requestArgs)
        {
            HttpResponseMessage response = null;

            try
            {
                // create the request
                var httpRequestArgs = new HttpRequestMessage
                {
                    RequestUri = new Uri(requestArgs.Url),
                    Method = ConvertHttpMethod(requestArgs.Method)
                };
                // Add optional content
                if (requestArgs.TextContent != null)
                {
                    // When both TextContent and BinaryContent are set, only the text is sent.
                    httpRequestArgs.Content = new StringContent(requestArgs.TextContent);                                       
                }
                else if (requestArgs.BinaryContent != null)
                {
                    httpRequestArgs.Content = new ByteArrayContent(requestArgs.BinaryContent);                    
                }

                // Add headers
                foreach (string key in requestArgs.Headers.Keys)
                {
                    // Only the first value of each header is sent.
                    var values = requestArgs.Headers.GetValues(key);
                    // Be careful when setting the Content-Type header as other headers will NOT be accepted by the .NET HTTP client API.
                    if (key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        // The .NET client keeps Content-Type among the content headers, so it is
                        // set on Content and not on the request headers.
                        httpRequestArgs.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(values.First());
                    }
                    else
                    {
                        httpRequestArgs.Headers.Add(key, values.First());
                    }
                }

                if(requestArgs.OnRequestCreated != null)
                {
                    requestArgs.OnRequestCreated(new HttpRequestCreatedArgs()
                    { 
                        RequestArgs = requestArgs,
                        Sender = requestArgs.Sender
                    });
                }

                // start the request
                var cancellationTokenSource = new System.Threading.CancellationTokenSource();
                // With HttpCompletionOption.ResponseHeadersRead, the send completes once headers
                // arrive, so this timeout covers only that part; the body reads below take no
                // token.
                cancellationTokenSource.CancelAfter(requestArgs.Timeout);
                response = await _client.SendAsync(httpRequestArgs, HttpCompletionOption.ResponseHeadersRead, cancellationTokenSource.Token);

                if(requestArgs.OnResponseReceived != null)
                {
                    requestArgs.OnResponseReceived(new HttpResponseReceivedArgs()
                    {
                        RequestArgs = requestArgs,
                        Sender = requestArgs.Sender
                    });
                }
            }
            catch (OperationCanceledException ex)
            {
                // A timeout is reported as status 408 with the cancellation exception attached.
                return new HttpResponseArgs(requestArgs)
                {
                    StatusCode = 408,
                    Exception = ex,
                };
            }
            catch (Exception ex)
            {
                // A null response means the failure happened before or during sending; otherwise
                // the response already arrived, for example when OnResponseReceived throws, so its
                // status code is kept.
                if (response == null)
                {
                    return new HttpResponseArgs(requestArgs)
                    {
                        Exception = ex
                    };
                }
                response.Dispose();
                return new HttpResponseArgs(requestArgs)
                {
                    StatusCode = (int)response.StatusCode,
                    Exception = ex
                };
            }

            var responseArgs = new HttpResponseArgs(requestArgs)
            {
                StatusCode = (int)response.StatusCode
            };

            // Non-success responses carry only the status code, with no body; a success without a
            // Content-Type also gets no body.
            if (response.IsSuccessStatusCode)
            {
                // process response
                if (response.Content.Headers.ContentType != null)
                {
                    // Content type is not a well-known application type
                    // processed as text.
                    if (response.Content.Headers.ContentType.MediaType.StartsWith("application/json")
                        || !response.Content.Headers.ContentType.MediaType.Contains("application/"))
                    {
                        // MediaType excludes parameters. "application/json" and "text/html" are
                        // read as text, while "application/pdf" and "application/xml" fall to the
                        // binary branch.
                        responseArgs.TextContent = await response.Content.ReadAsStringAsync();
                    }
                    // Content type is well-known application type,
                    // processed as binary by default
                    else
                    {
                        responseArgs.BinaryContent = await response.Content.ReadAsByteArrayAsync();
                    }
                }
            }

            // Disposed only after the body has been fully read into responseArgs.
            response.Dispose();
            return responseArgs;
        }

        /// <summary>
        /// Maps the library's method enum onto System.Net.Http.HttpMethod; it is called inside
        /// DoSend's try block, so its exception reaches the caller as HttpResponseArgs.Exception.
        /// </summary>
        private System.Net.Http.HttpMethod ConvertHttpMethod(VALMEBEX.BelneLio.HttpMethod method)
        {
            switch (method)
            {
                case VALMEBEX.BelneLio.HttpMethod.Get:
                    return System.Net.Http.HttpMethod.Get;

                case VALMEBEX.BelneLio.HttpMethod.Delete:
                    return System.Net.Http.HttpMethod.Delete;

                case VALMEBEX.BelneLio.HttpMethod.Head:
                    return System.Net.Http.HttpMethod.Head;

                case VALMEBEX.BelneLio.HttpMethod.Post:
                    return System.Net.Http.HttpMethod.Post;

                case VALMEBEX.BelneLio.HttpMethod.Put:
                // Patch falls through to Put and goes out as a PUT request.
                case VALMEBEX.BelneLio.HttpMethod.Patch:
                    // patch == put in our world
                    return System.Net.Http.HttpMethod.Put;

                default:
                    // Any enum value not listed above ends up here.
                    throw new Exception("Unsupported http method.");
            }
        }
    }
}

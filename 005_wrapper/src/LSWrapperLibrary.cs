using System;
using VALMEBEX.BelneLio;

/* LSWrapperLibrary 클래스 참조
 * http://docs.belnelio.io/articles/reference/clients/dotnet/frameworks/wrapper/classes.html
 */

namespace LSWrapperLibrary
{
    public class InputsAvailableArgs : EventArgs
    {
        public SourceInput[] Inputs { get; private set; }
        public Action1<SourceInput> SelectCallback { get; private set; }

        public InputsAvailableArgs(SourceInput[] inputs, Action1<SourceInput> selectCallback)
        {
            Inputs = inputs;
            SelectCallback = selectCallback;
        }
    }

#if LSWRAPPER_OLD_VIDEOCAPTURER // second copy of AudioSource/VideoCapturer.cs (built there); its VideoAvailableEventArgs call has the arguments out of order
    class VideoCapturer
    {
        public VideoCapturer()
        {
        }

        public void StartCapturer()
        {
        }

        public void ConsumeVideoData(byte[] buffer, int width, int height)
        {
            OnVideoDataAvailable(buffer, width, height);
        }

        protected void OnVideoDataAvailable(byte[] buffer, int width, int height)
        {
            VideoDataAvailable?.Invoke(this, new VideoAvailableEventArgs(width, height, buffer));
        }

        public void Destroy()
        {

        }

        public event EventHandler<VideoAvailableEventArgs> VideoDataAvailable;

    }
#endif

    public enum SeverityLevel
    {
        SeverityLevel_Trace,        /* Tells you about the execution flow of the code. Filtered at the client; currently not recommended for use. (Try debug instead.) */
        SeverityLevel_Debug,        /* Debug-level details are filtered at the client, but can be enabled if you are debugging an issue. */
        SeverityLevel_Info,         /* Info-level events are filtered at the server, but are always sent from the client. Use this level sparingly; for example, only log Started/Registered events, and not heartbeating/pinging. */
        SeverityLevel_Warning,      /* Warnings are generally meant to describe situations that are not normal, but recoverable. */
        SeverityLevel_Error,        /* Errors are failures.Any occurrence of an error is something that a developer should be notified about.The most common error that occurs is a synchronization error where all retry attempts failed due to network error, or our request is malformed in some way. */
        SeverityLevel_Fatal,        /* Upon a fatal exception, the client can no longer serve any useful purpose. E.g., a hardware failure is a common fatal exception. */
        SeverityLevel_None,
    }

    /*
     * Media Callback 이벤트
     * http://docs.belnelio.io/articles/reference/clients/dotnet/frameworks/wrapper/classes/mediaapi.html
     * 
     */
    public enum StreamClientEvent
    {
        StreamClientEvent_Initialized,
        StreamClientEvent_Client_Registered,
        StreamClientEvent_Client_UnRegistered,
        StreamClientEvent_AV_UpStream_Connected,
        StreamClientEvent_DownStream_Connected,
        StreamClientEvent_SS_UpStream_Connected,
        StreamClientEvent_AV_UpStream_Disconnected,
        StreamClientEvent_SS_UpStream_Disconnected,
        StreamClientEvent_AV_UpStream_Failed,
        StreamClientEvent_SS_UpStream_Failed

    }
}

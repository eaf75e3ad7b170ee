namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a track.
    /// </summary>
    public abstract class MediaTrackBase : Dynamic, IMediaTrack
    {
        /// <summary>
        /// Represents a track.
        /// </summary>
        protected MediaTrackBase()
        {
        }

        /// <summary>
        /// The track is muted.
        /// </summary>
        public abstract event Action0 OnMuted;
        /// <summary>
        /// The track is unmuted.
        /// </summary>
        public abstract event Action0 OnUnmuted;
        /// <summary>
        /// The track is started.
        /// </summary>
        public abstract event Action0 OnStarted;
        /// <summary>
        /// The track is stopped.
        /// </summary>
        public abstract event Action0 OnStopped;
        /// <summary>
        /// The track is destroyed.
        /// </summary>
        public abstract event Action0 OnDestroyed;
        /// <summary>
        /// Asynchronously gets the available source inputs.
        /// </summary>
        /// <returns>An array of source inputs.</returns>
        public abstract Future<SourceInput[]> GetSourceInputs();
        /// <summary>
        /// Asynchronously gets the available sink outputs.
        /// </summary>
        /// <returns>An array of sink outputs.</returns>
        public abstract Future<SinkOutput[]> GetSinkOutputs();
        /// <summary>
        /// The source input.
        /// </summary>
        public abstract SourceInput SourceInput { get; set; }
        /// <summary>
        /// The sink output.
        /// </summary>
        public abstract SinkOutput SinkOutput { get; set; }
        /// <summary>
        /// Asynchronously changes the source input.
        /// </summary>
        /// <param name="sourceInput">The source input.</param>
        /// <returns>A result that resolves when complete.</returns>
        public abstract Future<object> ChangeSourceInput(SourceInput sourceInput);
        /// <summary>
        /// Asynchronously changes the sink output.
        /// </summary>
        /// <param name="sinkOutput">The sink output.</param>
        /// <returns>A result that resolves when complete.</returns>
        public abstract Future<object> ChangeSinkOutput(SinkOutput sinkOutput);
        /// <summary>
        /// Whether the track is muted.
        /// </summary>
        public abstract bool Muted { get; set; }
        /// <summary>
        /// Destroys the track.
        /// </summary>
        public abstract bool Destroy();
    }
}

/*
 * Passes video frames through unchanged while exposing setters for the limits the pipe reports:
 * bitrate, scale, frame rate, size, encoding and video type. DoProcessFrame raises each frame
 * object as received and ignores the input buffer, so setting an output size or scale changes only
 * the advertised values, not the frames. The setters are virtual so a subclass can react to a
 * change, and DoDestroy has nothing to release.
 */
using System;

namespace VALMEBEX.BelneLio {

    public class IdentityVideoPipe : VideoPipe {

        public override string Label {
            get { return String.Format(@"Identity Video Pipe ({0})", OutputFormat.FullName); }
        }
	
        /// <summary>
        /// Both flags are false until set through UpdateCanPauseBitrate or UpdateCanChangeBitrate;
        /// the getters read the private fields directly.
        /// </summary>
        protected override bool CanPauseBitrate {
            get { return _CanPauseBitrate; }
        }
	
        protected override bool CanChangeBitrate {
            get { return _CanChangeBitrate; }
        }

        private bool _CanPauseBitrate;

        private bool _CanChangeBitrate;

        /// <summary>
        /// The single format is cloned twice, once for input and once for output, rather than
        /// passing one object to both; unlike the audio pipe, there is no constructor that takes
        /// two distinct formats.
        /// </summary>
        public IdentityVideoPipe(VideoFormat format) : base(format.Clone(), format.Clone()) {

        }

        public virtual void UpdateMinInputBitrate(int minInputBitrate) {
            this.MinInputBitrate = minInputBitrate;
        }

        public virtual void UpdateMaxInputBitrate(int maxInputBitrate) {
            this.MaxInputBitrate = maxInputBitrate;
        }

        public virtual void UpdateMinOutputBitrate(int minOutputBitrate) {
            this.MinOutputBitrate = minOutputBitrate;
        }

        public virtual void UpdateMaxOutputBitrate(int maxOutputBitrate) {
            this.MaxOutputBitrate = maxOutputBitrate;
        }

        public virtual void UpdateTargetOutputBitrate(int targetOutputBitrate) {
            this.TargetOutputBitrate = targetOutputBitrate;
        }

        /// <summary>
        /// Scales are doubles passed through without validation, so the caller must keep minimum,
        /// target and maximum consistent.
        /// </summary>
        public virtual void UpdateMinInputScale(double minInputScale) {
            this.MinInputScale = minInputScale;
        }

        public virtual void UpdateMaxInputScale(double maxInputScale) {
            this.MaxInputScale = maxInputScale;
        }

        public virtual void UpdateMinOutputScale(double minOutputScale) {
            this.MinOutputScale = minOutputScale;
        }

        public virtual void UpdateMaxOutputScale(double maxOutputScale) {
            this.MaxOutputScale = maxOutputScale;
        }

        public virtual void UpdateTargetOutputScale(double targetOutputScale) {
            this.TargetOutputScale = targetOutputScale;
        }

        /// <summary>
        /// Frame rates are stored as given; this method does not compare them with the matching
        /// minimum or maximum.
        /// </summary>
        public virtual void UpdateMinInputFrameRate(double minInputFrameRate) {
            this.MinInputFrameRate = minInputFrameRate;
        }

        public virtual void UpdateMaxInputFrameRate(double maxInputFrameRate) {
            this.MaxInputFrameRate = maxInputFrameRate;
        }

        public virtual void UpdateMinOutputFrameRate(double minOutputFrameRate) {
            this.MinOutputFrameRate = minOutputFrameRate;
        }

        public virtual void UpdateMaxOutputFrameRate(double maxOutputFrameRate) {
            this.MaxOutputFrameRate = maxOutputFrameRate;
        }

        public virtual void UpdateTargetOutputFrameRate(double targetOutputFrameRate) {
            this.TargetOutputFrameRate = targetOutputFrameRate;
        }

        /// <summary>
        /// Sizes are stored as given, with no check against the matching maximum or target.
        /// </summary>
        public virtual void UpdateMinInputSize(Size minInputSize) {
            this.MinInputSize = minInputSize;
        }

        public virtual void UpdateMaxInputSize(Size maxInputSize) {
            this.MaxInputSize = maxInputSize;
        }

        public virtual void UpdateMinOutputSize(Size minOutputSize) {
            this.MinOutputSize = minOutputSize;
        }

        public virtual void UpdateMaxOutputSize(Size maxOutputSize) {
            this.MaxOutputSize = maxOutputSize;
        }

        public virtual void UpdateTargetOutputSize(Size targetOutputSize) {
            this.TargetOutputSize = targetOutputSize;
        }

        public virtual void UpdateMinInputEncoding(EncodingInfo minInputEncoding) {
            this.MinInputEncoding = minInputEncoding;
        }

        public virtual void UpdateMaxInputEncoding(EncodingInfo maxInputEncoding) {
            this.MaxInputEncoding = maxInputEncoding;
        }

        public virtual void UpdateMinOutputEncoding(EncodingInfo minOutputEncoding) {
            this.MinOutputEncoding = minOutputEncoding;
        }

        public virtual void UpdateMaxOutputEncoding(EncodingInfo maxOutputEncoding) {
            this.MaxOutputEncoding = maxOutputEncoding;
        }

        public virtual void UpdateTargetOutputEncoding(EncodingInfo targetOutputEncoding) {
            this.TargetOutputEncoding = targetOutputEncoding;
        }

        public void UpdateCanPauseBitrate(bool canPauseBitrate) {
            this._CanPauseBitrate = canPauseBitrate;
        }
	
        public void UpdateCanChangeBitrate(bool canChangeBitrate) {
            this._CanChangeBitrate = canChangeBitrate;
        }

        /// <summary>
        /// Only changes the reported VideoType; the frames passing through are not inspected or
        /// altered.
        /// </summary>
        public void UpdateVideoType(VideoType videoType) {
            this.VideoType = videoType;
        }

        /// <summary>
        /// Forwards the same frame instance, so raised frames keep their original size and rate
        /// whatever output limits are set above.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer) {
            this.RaiseFrame(frame);
        }

        protected override void DoDestroy() {
            // nothing to dispose
        }
    }
}

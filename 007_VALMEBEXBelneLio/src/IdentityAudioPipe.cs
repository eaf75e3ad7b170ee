/*
 * Passes audio frames through unchanged while letting callers set the bitrate and encoding limits
 * the pipe reports. DoProcessFrame raises each incoming frame as it is and ignores the input
 * buffer, and DoDestroy has nothing to release. The Update methods are plain setters for base
 * properties, virtual so a subclass can react when a value is set.
 */
namespace VALMEBEX.BelneLio {
    public class IdentityAudioPipe : AudioPipe {

        public override string Label {
            get { return string.Format(@"Identity Audio Pipe ({0})", OutputFormat.FullName); }
        }
	
        /// <summary>
        /// Both capability flags start false and change only through UpdateCanPauseBitrate and
        /// UpdateCanChangeBitrate.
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
        /// Clone is called separately for input and output rather than handing one object to both
        /// sides.
        /// </summary>
        public IdentityAudioPipe(AudioFormat format) : base(format.Clone(), format.Clone()) {

        }

        public IdentityAudioPipe(AudioFormat inputFormat, AudioFormat outputFormat) : base(inputFormat.Clone(), outputFormat.Clone()) {

        }

        /// <summary>
        /// This setter makes no range check, so a minimum above the maximum is stored as given.
        /// </summary>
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
        /// Forwards the same frame object, so no conversion happens even when the input and output
        /// formats differ.
        /// </summary>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer) {
            this.RaiseFrame(frame);
        }

        protected override void DoDestroy() {
            // nothing to dispose
        }
    }
}

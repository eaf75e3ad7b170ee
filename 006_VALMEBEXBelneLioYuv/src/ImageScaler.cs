/*
 * Resizes I420 frames by the pipe's scale factor using a Native instance created on the first
 * frame. DoProcessFrame raises a frame unchanged when the scale is 1, orientation is 0 and the
 * formats match. Otherwise it keeps the input, scales it when the scale is not 1, makes it planar,
 * adds it to the frame, raises the frame and frees the buffer. DoDestroy releases the native
 * instance.
 */
namespace VALMEBEX.BelneLio.Yuv {

    public class ImageScaler : ImageScalePipe {

        public override string Label {
            get { return "Image Scaler"; }
        }

        private Native _YuvFM;

        private int _FilterMode;
        public int FilterMode {
            get { return _FilterMode; }
            set { _FilterMode = value; }
        }

        public ImageScaler(double scale)
            : base(VideoFormat.I420, VideoFormat.I420) {

            // The requested factor is stored as the target scale; input and output are both fixed
            // to I420.
            TargetScale = scale;
        }

        public ImageScaler(double scale, IVideoOutput input)
            : this(scale) {

            AddInput(input);
        }

        public ImageScaler(double scale, IVideoOutput[] inputs)
            : this(scale) {

            AddInputs(inputs);
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer) {
            if (_YuvFM == null) {
                _YuvFM = new Native();
            }

            var scale = Scale;
            if (scale == -1) {
                // A Scale of -1 is handled as 1, so no resizing is done.
                scale = 1;
            }

            // Unlike the converter, this pass-through test checks only Orientation, not
            // TransformRequired.
            if (scale == 1 && inputBuffer.Orientation == 0 && InputFormat.IsEquivalent(OutputFormat)) {
                RaiseFrame(frame);
                return;
            }

            var workBuffer = inputBuffer;
            // Kept because DoScale frees the buffer it replaces, which can be the input.
            workBuffer.Keep();

            if (scale != 1) {
                workBuffer = DoScale(workBuffer, scale);
            }

            workBuffer = workBuffer.ToPlanar();

            // raise the event
            if (workBuffer != null) {
                frame.AddBuffer(workBuffer);

                RaiseFrame(frame);
                workBuffer.Free();
            }
        }

        VideoBuffer DoScale(VideoBuffer buffer, double scale) {
            if (scale == 1) {
                return buffer;
            }

            var width = (int)(buffer.Width * scale);
            var height = (int)(buffer.Height * scale);

            // Odd sizes drop by one, e.g. 641 x 481 becomes 640 x 480.
            width = width - (width % 2);
            height = height - (height % 2);

            // convert to planar  
            buffer = buffer.ToPlanar();

            // scale
            var scaled = _YuvFM.Scale(buffer, width, height, FilterMode);
            // Only Orientation is carried over to the scaled buffer, not the full set of
            // transformation attributes.
            scaled.Orientation = buffer.Orientation;

            // free previous
            buffer.Free();

            return scaled;
        }

        protected override void DoDestroy() {
            if (_YuvFM != null) {
                _YuvFM.Destroy();
                _YuvFM = null;
            }
        }
    }
}

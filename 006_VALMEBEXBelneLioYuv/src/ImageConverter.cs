/*
 * Converts each incoming video frame to the pipe's output format, scaling and rotating it on the
 * way when needed. DoProcessFrame runs the buffer through a chain: conversion to I420, shrinking,
 * rotation for RGB or RGBA input only, enlarging, conversion to the output format, then planar
 * layout. Each step that makes a new buffer copies the transformation attributes forward and frees
 * the buffer it worked from. A Native instance is created on the first frame and released in
 * DoDestroy. A frame that needs no scaling, transform or format change is raised as it came.
 */
namespace VALMEBEX.BelneLio.Yuv {

    public class ImageConverter : ImageScalePipe {

        public override string Label {
            get { return "Image Converter"; }
        }

        private Native _YuvFM;

        /// <summary>
        /// Passed unchanged to the native Scale call; it starts at 0, the None code.
        /// </summary>
        private int _FilterMode;
        public int FilterMode {
            get { return _FilterMode; }
            set { _FilterMode = value; }
        }

        public int Alignment {
            get { return _Alignment; }
            set { _Alignment = value; }
        }
        /// <summary>
        /// Passed to every ConvertToI420 call made by DoConvertToI420.
        /// </summary>
        private int _Alignment = 16;

        public ImageConverter(VideoFormat outputFormat)
            : base(outputFormat) {

            // Starts the converter with a target scale of 1, meaning no resizing.
            TargetScale = 1;
        }

        public ImageConverter(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(inputFormat, outputFormat) {

            TargetScale = 1;
        }

        public ImageConverter(IVideoOutput input, VideoFormat outputFormat)
            : this(input.OutputFormat, outputFormat) {

            AddInput(input);
        }

        /// <summary>
        /// The first input's format becomes the input format for all inputs; an empty array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public ImageConverter(IVideoOutput[] inputs, VideoFormat outputFormat)
            : this(inputs[0].OutputFormat, outputFormat) {

            AddInputs(inputs);
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer) {
            if (_YuvFM == null) {
                _YuvFM = new Native();
            }

            var scale = Scale;
            // A Scale of -1 is handled as 1, leaving the size unchanged.
            if (scale == -1) {
                scale = 1;
            }

            if (scale == 1 && !inputBuffer.TransformRequired && InputFormat.IsEquivalent(OutputFormat)) {
                inputBuffer.ResetTransformationAttributes();
                RaiseFrame(frame);
                return;
            }
            
            var workBuffer = inputBuffer;
            // Keep is called before the chain because later steps call Free on the buffer they
            // replace, and the first one replaced can be the input itself.
            workBuffer.Keep();

            // convert to i420
            workBuffer = DoConvertToI420(workBuffer, Alignment);

            // apply any scaling             
            if (scale < 1) {
                // Shrinking happens before rotation and enlarging after it, so rotation always
                // works on the smaller of the two sizes.
                workBuffer = DoScale(workBuffer, scale);
            }

            // apply any rotation
            if (inputBuffer.IsRgbaType || inputBuffer.IsRgbType) {
                // DoConvertToI420 converts RGB and RGBA input with Orientation forced to 0, so for
                // those the rotation is still pending here.
                workBuffer = DoRotate(workBuffer);
            }

            if (scale > 1) {
                workBuffer = DoScale(workBuffer, scale);
            }

            // convert back to target format
            workBuffer = DoConvertToOutputFormat(workBuffer);

            // convert to planar
            workBuffer = workBuffer.ToPlanar();
            workBuffer.ResetTransformationAttributes();

            // raise the event
            if (workBuffer != null) {
                frame.AddBuffer(workBuffer);

                RaiseFrame(frame);
                // Freed only after RaiseFrame returns, so handlers get a buffer that has not been
                // freed yet.
                workBuffer.Free();
            }
        }

        VideoBuffer DoRotate(VideoBuffer buffer) {
            // return until we have a theta
            if (buffer.RotationRequired == 0) {
                return buffer;
            }

            // convert to planar  
            buffer = buffer.ToPlanar();

            // rotate
            var rotated = _YuvFM.Rotate(buffer);
            rotated.CopyTransformationAttributes(buffer);

            // free previous
            buffer.Free();

            return rotated;
        }

        VideoBuffer DoScale(VideoBuffer buffer, double scale) {
            if (scale == 1) {
                return buffer;
            }

            // The cast truncates, e.g. 1282 x 722 at scale 0.75 gives 961 x 541, which the next
            // two lines trim to 960 x 540 so I420's half-size chroma planes divide evenly.
            var width = (int)(buffer.Width * scale);
            var height = (int)(buffer.Height * scale);

            width = width - (width % 2);
            height = height - (height % 2);

            // convert to planar  
            buffer = buffer.ToPlanar();

            // scale
            var scaled = _YuvFM.Scale(buffer, width, height, FilterMode);
            scaled.CopyTransformationAttributes(buffer);

            // free previous
            buffer.Free();

            return scaled;
        }

        VideoBuffer DoConvertToI420(VideoBuffer buffer, int alignment) {
            if (buffer.IsI420 && !buffer.TransformRequired) {
                return buffer;
            }

            // if we're passing an rgb into i420, set the desired orientation to 0
            // so that the rgb is rotated, not the i420
            if (buffer.IsRgbaType || buffer.IsRgbType) {
                var orientation = buffer.Orientation;
                // Orientation is zeroed only for the native call and restored right after, so the
                // copied attributes still carry the rotation that DoRotate later applies.
                buffer.Orientation = 0;

                var i420 = _YuvFM.ConvertToI420(buffer, alignment);
                buffer.Orientation = orientation;
                i420.CopyTransformationAttributes(buffer);

                buffer.Free();

                return i420;

            } else {
                if (buffer.IsI420) {
                    // An I420 buffer that still needs a transform is made packed so it can go
                    // through the same ConvertToI420 call as other formats.
                    buffer = buffer.ToPacked();
                }

                var converted = _YuvFM.ConvertToI420(buffer, alignment);
                converted.CopyTransformationAttributes(buffer);

                // free previous
                buffer.Free();

                return converted;
            }
        }

        VideoBuffer DoConvertToOutputFormat(VideoBuffer buffer) {
            // Formats are matched by name, ignoring case; a match skips conversion and returns the
            // same buffer.
            if (buffer.Format.Name.Equals(OutputFormat.Name, System.StringComparison.OrdinalIgnoreCase)) {
                return buffer;
            }

            // convert to target format
            var converted = _YuvFM.ConvertFromI420(buffer.ToPlanar(), OutputFormat);
            converted.CopyTransformationAttributes(buffer);

            // free previous
            buffer.Free();

            return converted;
        }

        protected override void DoDestroy() {
            if (_YuvFM != null) {
                // Setting the field to null means a later frame would create a new Native
                // instance.
                _YuvFM.Destroy();
                _YuvFM = null;
            }
        }
    }
}

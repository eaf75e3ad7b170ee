/*
 * Converts, scales and rotates video frames by calling libyuv through P/Invoke. Each public method
 * first checks that Destroy has not been called, then allocates its output from the shared data
 * buffer pool. It pins the source and destination arrays with fixed and passes libyuv pointers
 * offset by each DataBuffer's Index, together with the plane strides. Check then returns the
 * output, or frees it and throws when libyuv reports a non-zero result. ConvertToI420 flips by
 * passing a negative height and rotates in a second pass, freeing the intermediate buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace VALMEBEX.BelneLio.Yuv
{
    /// <summary>
    /// Image conversion, scaling and rotation over libyuv. Results are buffers from the data buffer pool (I420 planar).
    /// </summary>
    /// <remarks>
    /// libyuv names RGB formats by little-endian word order, the SDK by byte order in memory:
    /// SDK RGB = libyuv RAW, BGR = RGB24, BGRA = ARGB, RGBA = ABGR, ARGB = BGRA, ABGR = RGBA.
    /// </remarks>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public unsafe class Native
    {
        /// <summary>
        /// The runtime resolves this library when the first imported function is called, so a
        /// missing library shows up then rather than at construction.
        /// </summary>
        private const string LibraryName = "libyuv.so.0";

        /// <summary>
        /// The packed RGB converters share one signature in each direction. These delegate types
        /// let the conversion methods pick a function by format and then make a single call.
        /// </summary>
        private delegate int ToI420Function(byte* src, int srcStride, byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);
        private delegate int FromI420Function(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, byte* dst, int dstStride, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420Scale(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, int srcWidth, int srcHeight,
            byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int dstWidth, int dstHeight, int filtering);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420Rotate(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV,
            byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height, int mode);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420Copy(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV,
            byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int NV12ToI420(byte* srcY, int srcStrideY, byte* srcUV, int srcStrideUV,
            byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int NV21ToI420(byte* srcY, int srcStrideY, byte* srcVU, int srcStrideVU,
            byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToNV12(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV,
            byte* dstY, int dstStrideY, byte* dstUV, int dstStrideUV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToNV21(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV,
            byte* dstY, int dstStrideY, byte* dstVU, int dstStrideVU, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int RAWToI420(byte* src, int srcStride, byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int RGB24ToI420(byte* src, int srcStride, byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ARGBToI420(byte* src, int srcStride, byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ABGRToI420(byte* src, int srcStride, byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int BGRAToI420(byte* src, int srcStride, byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int RGBAToI420(byte* src, int srcStride, byte* dstY, int dstStrideY, byte* dstU, int dstStrideU, byte* dstV, int dstStrideV, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToRAW(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, byte* dst, int dstStride, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToRGB24(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, byte* dst, int dstStride, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToARGB(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, byte* dst, int dstStride, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToABGR(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, byte* dst, int dstStride, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToBGRA(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, byte* dst, int dstStride, int width, int height);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int I420ToRGBA(byte* srcY, int srcStrideY, byte* srcU, int srcStrideU, byte* srcV, int srcStrideV, byte* dst, int dstStride, int width, int height);

        private static ILog _log = Log.GetLogger(typeof(Native));
        /// <summary>
        /// Static, so every instance takes buffers through the same pool tracer.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Native));

        /// <summary>
        /// Set by Destroy and read only by CheckState.
        /// </summary>
        private bool _Destroyed;

        public Native()
        {
        }

        /// <summary>
        /// Scales a planar I420 buffer.
        /// </summary>
        /// <param name="filterMode">A <see cref="FilterMode"/> value.</param>
        /// <returns>A planar I420 buffer of the given size.</returns>
        public VideoBuffer Scale(VideoBuffer buffer, int width, int height, int filterMode)
        {
            CheckState();
            var source = buffer.ToPlanar();
            // Alignment 1 keeps the luma stride at the target width, rounded up to an even number.
            var output = AllocateI420(width, height, 1);
            var planes = source.DataBuffers;
            var strides = source.Strides;
            var outputPlanes = output.DataBuffers;
            var outputStrides = output.Strides;

            int result;
            fixed (byte* sy = planes[0].Data)
            fixed (byte* su = planes[1].Data)
            fixed (byte* sv = planes[2].Data)
            fixed (byte* dy = outputPlanes[0].Data)
            fixed (byte* du = outputPlanes[1].Data)
            fixed (byte* dv = outputPlanes[2].Data)
            {
                // The source size comes from the planar input and the target size from the
                // arguments. filterMode is passed to libyuv unchanged.
                result = I420Scale(sy + planes[0].Index, strides[0], su + planes[1].Index, strides[1], sv + planes[2].Index, strides[2], source.Width, source.Height,
                    dy + outputPlanes[0].Index, outputStrides[0], du + outputPlanes[1].Index, outputStrides[1], dv + outputPlanes[2].Index, outputStrides[2],
                    width, height, filterMode);
            }
            return Check(result, output, string.Format("scale {0}x{1} image to {2}x{3}", source.Width.ToString(), source.Height.ToString(), width.ToString(), height.ToString()));
        }

        /// <summary>
        /// Rotates a planar I420 buffer clockwise by its <see cref="VideoBuffer.RotationRequired"/>.
        /// </summary>
        /// <returns>A planar I420 buffer.</returns>
        public VideoBuffer Rotate(VideoBuffer buffer)
        {
            CheckState();
            // The pending rotation is read from the caller's buffer. A rotation of 0 still runs
            // I420Rotate and returns a new buffer.
            return Rotate(buffer.ToPlanar(), buffer.RotationRequired);
        }

        private VideoBuffer Rotate(VideoBuffer source, int rotation)
        {
            // Quarter turns swap the output dimensions, so a 640x480 frame rotated by 90 becomes
            // 480x640. Rotations of 0 and 180 keep them.
            var swap = rotation == 90 || rotation == 270;
            var width = swap ? source.Height : source.Width;
            var height = swap ? source.Width : source.Height;
            var output = AllocateI420(width, height, 1);
            var outputPlanes = output.DataBuffers;
            var outputStrides = output.Strides;
            var planes = source.DataBuffers;
            var strides = source.Strides;

            int result;
            fixed (byte* sy = planes[0].Data)
            fixed (byte* su = planes[1].Data)
            fixed (byte* sv = planes[2].Data)
            fixed (byte* dy = outputPlanes[0].Data)
            fixed (byte* du = outputPlanes[1].Data)
            fixed (byte* dv = outputPlanes[2].Data)
            {
                // libyuv takes the source width and height here. The swapped values above only
                // size the output buffer.
                result = I420Rotate(sy + planes[0].Index, strides[0], su + planes[1].Index, strides[1], sv + planes[2].Index, strides[2],
                    dy + outputPlanes[0].Index, outputStrides[0], du + outputPlanes[1].Index, outputStrides[1], dv + outputPlanes[2].Index, outputStrides[2],
                    source.Width, source.Height, rotation);
            }
            return Check(result, output, string.Format("rotate image by {0} degrees", rotation.ToString()));
        }

        /// <summary>
        /// Converts an RGB, RGBA or YUV buffer to I420, flipping it vertically if <see cref="VideoBuffer.InversionRequired"/>
        /// and rotating it clockwise by <see cref="VideoBuffer.RotationRequired"/>.
        /// </summary>
        /// <param name="alignment">The byte alignment of the luma stride (chroma strides are half of it).</param>
        /// <returns>A planar I420 buffer.</returns>
        public VideoBuffer ConvertToI420(VideoBuffer buffer, int alignment)
        {
            CheckState();
            var rotation = buffer.RotationRequired;
            var flip = buffer.InversionRequired;
            var width = buffer.Width;
            var height = buffer.Height;
            // When a rotation follows, this buffer is only an intermediate, so it gets alignment
            // 1. The rotated result is also allocated with alignment 1, so the requested alignment
            // applies only to unrotated output.
            var output = AllocateI420(width, height, rotation == 0 ? alignment : 1);
            var outputPlanes = output.DataBuffers;
            var dstStrides = output.Strides;
            // libyuv reads a source with a negative height bottom-up, which produces the vertical
            // flip without a separate pass.
            var srcHeight = flip ? -height : height;

            int result;
            fixed (byte* py = outputPlanes[0].Data)
            fixed (byte* pu = outputPlanes[1].Data)
            fixed (byte* pv = outputPlanes[2].Data)
            {
                var dy = py + outputPlanes[0].Index;
                var du = pu + outputPlanes[1].Index;
                var dv = pv + outputPlanes[2].Index;

                if (buffer.IsRgbType || buffer.IsRgbaType)
                {
                    ToI420Function convert;
                    // Each SDK byte-order name maps to the libyuv word-order name given in the
                    // class remarks. The final branch uses RGBAToI420, which the remarks pair with
                    // SDK ABGR.
                    if (buffer.IsRgb) convert = RAWToI420;
                    else if (buffer.IsBgr) convert = RGB24ToI420;
                    else if (buffer.IsBgra) convert = ARGBToI420;
                    else if (buffer.IsRgba) convert = ABGRToI420;
                    else if (buffer.IsArgb) convert = BGRAToI420;
                    else convert = RGBAToI420;

                    var source = buffer.DataBuffer;
                    var stride = buffer.Stride;
                    // A stride of zero or less is replaced by the tightly packed row size: 3 bytes
                    // per pixel for RGB types and 4 for RGBA types. A 640-pixel BGRA row therefore
                    // gets 2560.
                    if (stride <= 0)
                    {
                        stride = width * (buffer.IsRgbType ? 3 : 4);
                    }
                    fixed (byte* s = source.Data)
                    {
                        // Only the source is pinned here, because the destination pointers come
                        // from the enclosing fixed statements. libyuv writes width pixels per row
                        // even when the aligned luma stride is wider.
                        result = convert(s + source.Index, stride, dy, dstStrides[0], du, dstStrides[1], dv, dstStrides[2], width, srcHeight);
                    }
                }
                else if (buffer.IsYuvType)
                {
                    // ToPlanar yields per-plane buffers and strides, so the code below can read
                    // every supported YUV layout plane by plane.
                    var source = buffer.ToPlanar();
                    var planes = source.DataBuffers;
                    var strides = source.Strides;
                    // NV12 and NV21 have two planes: luma and one interleaved chroma plane. They
                    // differ only in chroma byte order, and libyuv splits the chroma into separate
                    // U and V planes.
                    if (source.IsNv12 || source.IsNv21)
                    {
                        fixed (byte* sy = planes[0].Data)
                        fixed (byte* suv = planes[1].Data)
                        {
                            if (source.IsNv12)
                            {
                                result = NV12ToI420(sy + planes[0].Index, strides[0], suv + planes[1].Index, strides[1], dy, dstStrides[0], du, dstStrides[1], dv, dstStrides[2], width, srcHeight);
                            }
                            else
                            {
                                result = NV21ToI420(sy + planes[0].Index, strides[0], suv + planes[1].Index, strides[1], dy, dstStrides[0], du, dstStrides[1], dv, dstStrides[2], width, srcHeight);
                            }
                        }
                    }
                    else
                    {
                        // YV12 planes are Y, V, U
                        var u = source.IsYv12 ? 2 : 1;
                        // Choosing plane indexes this way hands I420Copy the U plane first for
                        // both layouts, so a YV12 input comes out in I420 order.
                        var v = source.IsYv12 ? 1 : 2;
                        fixed (byte* sy = planes[0].Data)
                        fixed (byte* su = planes[u].Data)
                        fixed (byte* sv = planes[v].Data)
                        {
                            // I420Copy also flips with a negative height, so every YUV path
                            // honours InversionRequired.
                            result = I420Copy(sy + planes[0].Index, strides[0], su + planes[u].Index, strides[u], sv + planes[v].Index, strides[v], dy, dstStrides[0], du, dstStrides[1], dv, dstStrides[2], width, srcHeight);
                        }
                    }
                }
                else
                {
                    // The pooled output planes are released before throwing, so an unsupported
                    // format does not keep them out of the pool.
                    output.Free();
                    throw new Exception(string.Format("Could not convert image to I420. Format '{0}' is not supported.", buffer.Format.Name));
                }
            }

            // Rotation runs only after the conversion succeeded, because on failure Check has
            // already freed the output and thrown.
            output = Check(result, output, string.Format("convert {0} image to I420", buffer.Format.Name));
            if (rotation != 0)
            {
                // Rotate reads the intermediate before it is freed, and the caller receives only
                // the rotated buffer.
                var rotated = Rotate(output, rotation);
                output.Free();
                output = rotated;
            }
            return output;
        }

        /// <summary>
        /// Converts a planar I420 buffer to the given format.
        /// </summary>
        /// <returns>A packed buffer in the given format.</returns>
        public VideoBuffer ConvertFromI420(VideoBuffer buffer, VideoFormat format)
        {
            CheckState();
            var source = buffer.ToPlanar();
            var planes = source.DataBuffers;
            var strides = source.Strides;
            var width = source.Width;
            var height = source.Height;

            // A negative minimum length marks a format the buffer type cannot size. The method
            // then throws before taking anything from the pool.
            var length = VideoBuffer.GetMinimumBufferLength(width, height, format.Name);
            if (length < 0)
            {
                throw new Exception(string.Format("Could not convert image from I420. Format '{0}' is not supported.", format.Name));
            }
            // The result is one contiguous buffer. For NV12, NV21, I420 and YV12 outputs, the
            // planes sit inside it at the offsets computed below, using the stride the new
            // VideoBuffer reports.
            var output = new VideoBuffer(width, height, _DataBufferPool.Take(length), format);
            var stride = output.Stride;

            int result;
            fixed (byte* sy = planes[0].Data)
            fixed (byte* su = planes[1].Data)
            fixed (byte* sv = planes[2].Data)
            fixed (byte* d = output.DataBuffer.Data)
            {
                var y = sy + planes[0].Index;
                var u = su + planes[1].Index;
                var v = sv + planes[2].Index;
                var dst = d + output.DataBuffer.Index;

                if (format.IsRgbType || format.IsRgbaType)
                {
                    FromI420Function convert;
                    if (format.IsRgb) convert = I420ToRAW;
                    else if (format.IsBgr) convert = I420ToRGB24;
                    else if (format.IsBgra) convert = I420ToARGB;
                    else if (format.IsRgba) convert = I420ToABGR;
                    else if (format.IsArgb) convert = I420ToBGRA;
                    else convert = I420ToRGBA;

                    // Packed outputs use the mirror of the mapping in ConvertToI420, from SDK
                    // byte-order names to libyuv word-order functions.
                    result = convert(y, strides[0], u, strides[1], v, strides[2], dst, stride, width, height);
                }
                else if (format.IsNv12)
                {
                    // The interleaved chroma plane starts right after the luma plane and uses the
                    // same stride, since each of its rows holds width/2 UV pairs. For 640x480 with
                    // stride 640 it starts at byte 307200.
                    result = I420ToNV12(y, strides[0], u, strides[1], v, strides[2], dst, stride, dst + stride * height, stride, width, height);
                }
                else if (format.IsNv21)
                {
                    result = I420ToNV21(y, strides[0], u, strides[1], v, strides[2], dst, stride, dst + stride * height, stride, width, height);
                }
                else
                {
                    // I420 or YV12 (V plane before U)
                    var first = dst + stride * height;
                    // The second chroma plane follows the first, whose size is a quarter of the
                    // luma size. For 640x480 with stride 640 the chroma planes start at 307200 and
                    // 384000.
                    var second = first + (stride / 2) * (height / 2);
                    // Swapping the destinations writes V before U for YV12.
                    var du = format.IsYv12 ? second : first;
                    var dv = format.IsYv12 ? first : second;
                    result = I420Copy(y, strides[0], u, strides[1], v, strides[2], dst, stride, du, stride / 2, dv, stride / 2, width, height);
                }
            }
            return Check(result, output, string.Format("convert I420 image to {0}", format.Name));
        }

        /// <summary>
        /// Marks the instance as finished with; libyuv holds no state to release.
        /// </summary>
        public void Destroy()
        {
            // Only the flag changes, because no pooled buffers are held between calls.
            _Destroyed = true;
        }

        private void CheckState()
        {
            if (_Destroyed)
            {
                throw new Exception("The libyuv image processor has been destroyed.");
            }
        }

        // a planar I420 buffer whose luma stride is the width rounded up to the alignment; each plane is its own
        // pooled buffer, so callers' ToPlanar() returns it as is and Free() releases each plane once
        private static VideoBuffer AllocateI420(int width, int height, int alignment)
        {
            var stride = width;
            if (alignment > 1)
            {
                // Rounds the width up to a multiple of the alignment, so width 630 with alignment
                // 16 gives 640.
                stride = (width + alignment - 1) / alignment * alignment;
            }
            // An odd stride gains one byte so the chroma strides, half of it, stay whole. Width
            // 641 with alignment 1 gives 642 and chroma strides of 321.
            stride += stride % 2;
            // Chroma rows are rounded up for odd heights, so a 642x481 frame gets 321 times 241
            // bytes per chroma plane.
            var chromaLength = (stride / 2) * ((height + 1) / 2);
            // Each plane is taken from the pool separately, matching the three strides passed to
            // the VideoBuffer.
            var planes = new DataBuffer[] { _DataBufferPool.Take(stride * height), _DataBufferPool.Take(chromaLength), _DataBufferPool.Take(chromaLength) };
            return new VideoBuffer(width, height, new int[] { stride, stride / 2, stride / 2 }, planes, VideoFormat.I420);
        }

        private static VideoBuffer Check(int result, VideoBuffer output, string action)
        {
            // libyuv returns 0 on success. On any other value the output is freed before the
            // exception is thrown, so callers never receive a buffer from a failed call.
            if (result != 0)
            {
                output.Free();
                throw new Exception(string.Format("Could not {0} (libyuv error {1}).", action, result.ToString()));
            }
            return output;
        }
    }
}

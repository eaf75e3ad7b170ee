/*
 * A video sink that turns each buffer into a Bitmap and shows it in a PictureBoxControl, creating
 * its own control when none is passed in. Every constructor funnels into Initialize, which rejects
 * input formats outside the RGB family. Rendering mirrors the bitmap in place when ViewMirror is
 * set. It then swaps the bitmap into the control on the UI thread and disposes the image it
 * replaced.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VALMEBEX.BelneLio.WinForms
{
    public class PictureBoxSink : ViewSink<PictureBoxControl>
    {
        private PictureBoxControl _View;

        public override PictureBoxControl View
        {
            get { return _View; }
        }

        /// <summary>
        /// Forwards to the control's InternalScale, which changes how the control sizes and paints
        /// its image.
        /// </summary>
        public override LayoutScale ViewScale
        {
            get => _View.InternalScale;
            set => _View.InternalScale = value;
        }

        public override bool ViewMirror
        {
            get;
            set;
        }

        public override string Label
        {
            get { return "PictureBox Sink"; }
        }

        public PictureBoxSink()
            : base(VideoFormat.Bgr)
        {
            Initialize(null);
        }

        public PictureBoxSink(IVideoOutput input)
            : base(input)
        {
            Initialize(null);
        }

        public PictureBoxSink(IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(null);
        }

        public PictureBoxSink(PictureBoxControl view)
            : base(VideoFormat.Bgr)
        {
            Initialize(view);
        }

        public PictureBoxSink(PictureBoxControl view, IVideoOutput input)
            : base(input)
        {
            Initialize(view);
        }

        public PictureBoxSink(PictureBoxControl view, IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(view);
        }

        private void Initialize(PictureBoxControl view)
        {
            // The format is checked before the view is assigned, so a rejected format throws out
            // of the constructor with _View still null.
            if (!InputFormat.IsRgbType)
            {
                throw new Exception("Input format must be BGR or RGB.");
            }

            if (view == null)
            {
                view = new PictureBoxControl();
            }

            _View = view;
        }

        protected override void RenderBuffer(VideoBuffer buffer)
        {
            RenderBitmap(ImageUtility.BufferToBitmap(buffer));
        }

        public void RenderBitmap(Bitmap bitmap)
        {
            if (bitmap != null)
            {
                if (ViewMirror)
                {
                    bitmap.RotateFlip(RotateFlipType.RotateNoneFlipX);
                }

                try
                {
                    Utility.DispatchToMainThread(_View, () =>
                    {
                        var oldImage = _View.Image;
                        _View.Image = bitmap;
                        // The previous image is disposed only after the control holds the new one,
                        // and not when the same bitmap arrives again, so the control never keeps a
                        // disposed image.
                        if (oldImage != null && oldImage != bitmap)
                        {
                            oldImage.Dispose();
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(this + " could not render bitmap.", ex);
                }
            }
        }
    }
}

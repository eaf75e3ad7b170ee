/*
 * A PictureBox that applies a LayoutScale to how its image is drawn and reports when the
 * dimensions of the shown image change. Contain and Stretch map onto built-in SizeMode values,
 * while Cover is painted here using a frame from LayoutFrame.GetScaledFrame. Each paint records
 * the image size and raises OnVideoResize when it differs from the previous one.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VALMEBEX.BelneLio.WinForms
{
    public class PictureBoxControl : PictureBox
    {
        private LayoutScale _Scale = LayoutScale.Contain;
        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }
        public event Action0 OnVideoResize;

        internal LayoutScale InternalScale
        {
            get => _Scale;
            set
            {
                switch (value)
                {
                    case LayoutScale.Contain:
                        SizeMode = PictureBoxSizeMode.Zoom;
                        break;
                    case LayoutScale.Cover:
                        // Cover leaves SizeMode unchanged because OnPaint draws the image itself;
                        // ResizeRedraw repaints the control on every resize, so the scaled frame
                        // is recomputed.
                        this.ResizeRedraw = true;
                        break;
                    case LayoutScale.Stretch:
                        SizeMode = PictureBoxSizeMode.StretchImage;
                        break;
                }
                _Scale = value;
            }
        }

        public PictureBoxControl()
        {
            InternalScale = LayoutScale.Contain;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            var image = Image;

            if (image != null)
            {
                // capture the width and height
                var width = image.Width;
                var height = image.Height;
                var lastWidth = VideoWidth;
                var lastHeight = VideoHeight;
                VideoWidth = width;
                VideoHeight = height;
                // VideoWidth and VideoHeight start at 0, so the first painted image raises the
                // event.
                if (width != lastWidth || height != lastHeight)
                {
                    var onVideoResize = OnVideoResize;
                    if (onVideoResize != null)
                    {
                        onVideoResize();
                    }
                }
            }

            if (_Scale == LayoutScale.Cover && image != null)
            {
                var frame = LayoutFrame.GetScaledFrame(
                    _Scale,
                    this.Width, this.Height,
                    image.Width, image.Height);
                pe.Graphics.DrawImage(image, new Rectangle(frame.X, frame.Y, frame.Width, frame.Height));
            }
            else
            {
                base.OnPaint(pe);
            }
        }
    }
}

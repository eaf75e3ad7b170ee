/*
 * Positions the local and remote video controls inside a WinForms container, using frames computed
 * by the base class's GetLayout, and reruns the layout whenever the container is resized. Layout
 * gathers the views and their image sizes, asks GetLayout for frames that fit the container, then
 * applies each frame as a location and size. In InlineOverflow mode the container must be
 * scrollable. When the frames overflow along the layout direction, the scroll bar's size is
 * removed from the other dimension, the layout is recomputed, and positions are shifted by the
 * current scroll offset. FloatLocal and FloatRemote bring the floating view to the front after it
 * is placed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VALMEBEX.BelneLio.WinForms
{
    public class LayoutManager : LayoutManager<Control>
    {
        private Control _Container;
        /// <summary>
        /// Holds the same object as _Container when that control derives from ScrollableControl,
        /// otherwise null; all scrolling work in Layout depends on this being set.
        /// </summary>
        private ScrollableControl _ScrollableContainer;

        public Control Container
        {
            get => _Container;
            // Throws on null; otherwise hooks Resize so every size change triggers Layout, then
            // rechecks the mode now that the container is known.
            private set
            {
                if (value == null)
                {
                    throw new Exception("Container cannot be null.");
                }
                _Container = value;
                _Container.Resize += (s, e) =>
                {
                    Layout();
                };
                _ScrollableContainer = value as ScrollableControl;

                ValidateInlineOverflow();
            }
        }

        public override LayoutMode Mode
        {
            get => base.Mode;
            // Validation runs after the base assignment and is skipped while Container is still
            // null, so a mode set before the container is attached gets checked again in the
            // Container setter.
            set
            {
                base.Mode = value;
                ValidateInlineOverflow();
            }
        }

        private void ValidateInlineOverflow()
        {
            if (Mode == LayoutMode.InlineOverflow && Container != null && _ScrollableContainer == null)
            {
                throw new Exception("Inline overflow mode requires a scrollable container.");
            }
        }

        public LayoutManager(Control container)
            : this(container, null)
        { }

        public LayoutManager(Control container, LayoutPreset preset)
            : base(preset)
        {
            Container = container;
        }

        protected override void AddView(Control view)
        {
            Container.Controls.Add(view);
        }

        protected override void RemoveView(Control view)
        {
            Container.Controls.Remove(view);
        }

        /// <summary>
        /// Marshals the base class's callbacks onto the container's UI thread through Utility,
        /// which posts asynchronously when called from another thread.
        /// </summary>
        protected override void DispatchToMainThread(Action2<object, object> action, object arg1, object arg2)
        {
            Utility.DispatchToMainThread(Container, () =>
            {
                action(arg1, arg2);
            });
        }

        public override void Layout()
        {
            var localView = GetLocalView();
            var remoteViewIds = GetRemoteViewIds();
            // remoteViews is indexed in parallel with the remote frames returned by GetLayout, so
            // a view and its frame share the same position.
            var remoteViews = GetRemoteViews(remoteViewIds);

            // Sizes come from the image inside each PictureBoxControl; a null entry means the size
            // is not known.
            var localViewSize = GetVideoSize(localView);
            var remoteViewSizes = new Size[remoteViews.Count];
            for (var a = 0; a < remoteViewSizes.Length; a++)
            {
                remoteViewSizes[a] = GetVideoSize(remoteViews[a]);
            }

            var width = Container.Width;
            var height = Container.Height;

            var layout = GetLayout(width, height, localView != null, remoteViews.Count, remoteViewIds,
                localViewSize, remoteViewSizes);

            var offsetX = 0;
            var offsetY = 0;

            var verticalScrollBarVisible = false;
            var horizontalScrollBarVisible = false;

            // check scrolling overflow
            if (Mode == LayoutMode.InlineOverflow && _ScrollableContainer != null)
            {
                if (Direction == LayoutDirection.Horizontal)
                {
                    // AutoScrollPosition is negative once the user scrolls, so adding it moves
                    // every frame back; scrolled 100 pixels right, a frame at X=150 is placed at
                    // X=50.
                    offsetX = _ScrollableContainer.AutoScrollPosition.X;

                    if (layout.Width > width)
                    {
                        // The horizontal bar takes space from the height, so the layout is
                        // recomputed against the smaller height; a 400x300 container whose frames
                        // need 600 pixels of width is laid out again at 300 minus the bar height.
                        height -= SystemInformation.HorizontalScrollBarHeight;

                        // re-calculate
                        layout = GetLayout(width, height, localView != null, remoteViews.Count, remoteViewIds,
                            localViewSize, remoteViewSizes);

                        horizontalScrollBarVisible = true;
                    }
                }
                else
                {
                    offsetY = _ScrollableContainer.AutoScrollPosition.Y;

                    if (layout.Height > height)
                    {
                        // This is the vertical counterpart: the vertical bar reduces the usable
                        // width before the layout is recomputed.
                        width -= SystemInformation.VerticalScrollBarWidth;

                        // re-calculate
                        layout = GetLayout(width, height, localView != null, remoteViews.Count, remoteViewIds,
                            localViewSize, remoteViewSizes);

                        verticalScrollBarVisible = true;
                    }
                }
            }

            var localFrameLayout = layout.LocalFrame;
            if (localView != null && localFrameLayout != null)
            {
                localView.Location = new System.Drawing.Point(offsetX + localFrameLayout.X, offsetY + localFrameLayout.Y);
                localView.Width = localFrameLayout.Width;
                localView.Height = localFrameLayout.Height;

                // Raising the local view in the z-order draws it above the remote views it shares
                // the container with.
                if (Mode == LayoutMode.FloatLocal)
                {
                    localView.BringToFront();
                }
            }

            var remoteFrameLayouts = layout.RemoteFrames;
            for (var a = 0; a < remoteFrameLayouts.Length; a++)
            {
                var remoteView = remoteViews[a];
                var remoteFrameLayout = remoteFrameLayouts[a];
                // Null views or null frames are skipped, and that control stays where it was.
                if (remoteView != null && remoteFrameLayout != null)
                {
                    remoteView.Location = new System.Drawing.Point(offsetX + remoteFrameLayout.X, offsetY + remoteFrameLayout.Y);
                    remoteView.Width = remoteFrameLayout.Width;
                    remoteView.Height = remoteFrameLayout.Height;
                    if (Mode == LayoutMode.FloatRemote)
                    {
                        remoteView.BringToFront();
                    }
                }
            }

            // set scroll properties
            if(_ScrollableContainer != null)
            {
                // AutoScroll is switched off while bar visibility is set explicitly, then turned
                // back on only for InlineOverflow, so every other mode ends with scrolling
                // disabled.
                _ScrollableContainer.AutoScroll = false;
                _ScrollableContainer.HorizontalScroll.Visible = horizontalScrollBarVisible;
                _ScrollableContainer.VerticalScroll.Visible = verticalScrollBarVisible;
                _ScrollableContainer.AutoScroll = (Mode == LayoutMode.InlineOverflow);
            }
        }

        /// <summary>
        /// Returns null unless the view is a PictureBoxControl that is currently showing an image;
        /// the size is taken from that image, not from the control.
        /// </summary>
        private Size GetVideoSize(Control view)
        {
            if (view == null)
            {
                return null;
            }

            var boxView = view as PictureBoxControl;
            if (boxView == null)
            {
                return null;
            }

            var image = boxView.Image;
            if (image == null)
            {
                return null;
            }

            return new Size(image.Width, image.Height);
        }
    }
}

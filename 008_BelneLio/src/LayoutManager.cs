/*
 * Places video views on a WPF Canvas for the library's generic layout manager. Each view is
 * wrapped in its own Grid on the canvas. Layout asks the base GetLayout for frames from the
 * available size and the views' image sizes, then sizes and positions the wrapper grids and sets
 * their z-order by mode. Layout reruns when the canvas or its parent ScrollViewer changes size.
 * InlineOverflow mode requires the canvas to sit directly in a ScrollViewer, whose viewport drives
 * the layout and whose scroll bar is shown only in the overflow direction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;

namespace VALMEBEX.BelneLio.Wpf
{
    public class LayoutManager : VALMEBEX.BelneLio.LayoutManager<FrameworkElement>
    {
        public Canvas Container
        {
            get
            {
                return _Container;
            }
            // The SizeChanged handlers are queued with BeginInvoke, so they attach once the UI
            // thread runs them, not before the setter returns. Only the direct parent at the time
            // of setting is checked for a ScrollViewer.
            private set
            {
                if (value == null)
                {
                    throw new Exception("Container cannot be null.");
                }
                _Container = value;
                // hook into SizeChanged event (needs to be in ui thread)
                _Container.Dispatcher.BeginInvoke(new Action(() => 
                {
                    _Container.SizeChanged += (object s, SizeChangedEventArgs e) =>
                    {
                        Layout();
                    };
                }));
                // hook into ScrollViewer SizeChanged event if needed
                _ScrollViewer = value.Parent as ScrollViewer;
                if (_ScrollViewer != null)
                {
                    // (needs to be in ui thread)
                    _ScrollViewer.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        _ScrollViewer.SizeChanged += (object s, SizeChangedEventArgs e) =>
                        {
                            Layout();
                        };
                    }));
                }
                ValidateInlineOverflow();
            }
        }

        private Canvas _Container;
        private ScrollViewer _ScrollViewer;

        public override LayoutMode Mode
        {
            get
            {
                return base.Mode;
            }

            // Revalidates so switching to InlineOverflow without a ScrollViewer parent throws.
            set
            {
                base.Mode = value;
                ValidateInlineOverflow();
            }
        }

        private void ValidateInlineOverflow()
        {
            if (Mode == LayoutMode.InlineOverflow
                && Container != null
                && _ScrollViewer == null)
            {
                throw new Exception("Inline overflow mode requires ScrollViewer as container parent.");
            }
        }

        public LayoutManager(Canvas container) : this(container, null) { }

        public LayoutManager(Canvas container, LayoutPreset preset) : base(preset)
        {
            Container = container;
        }

        /// <summary>
        /// Layout reaches each view's frame through view.Parent, so this wrapper Grid is required
        /// for every view.
        /// </summary>
        protected override void AddView(FrameworkElement view)
        {
            var viewGrid = new Grid();
            viewGrid.Children.Add(view);
            Container.Children.Add(viewGrid);
        }

        protected override void RemoveView(FrameworkElement view)
        {
            // Finds the wrapper Grid holding the view and removes both. It returns at once because
            // the canvas children were just changed during the enumeration.
            foreach (var child in Container.Children)
            {
                var container = child as Grid;
                if (container != null && container.Children.Contains(view))
                {
                    container.Children.Remove(view);
                    Container.Children.Remove(container);
                    return;
                }
            }
        }

        protected override void DispatchToMainThread(Action2<object, object> action, object arg1, object arg2)
        {
            // Without forceSync the action is queued asynchronously when called off the UI thread,
            // and runs inline when already on it.
            Utility.DispatchToMainThread(Container.Dispatcher, () =>
            {
                action(arg1, arg2);
            });
        }

        public override void Layout()
        {
            var localView = GetLocalView();
            var remoteViewIds = GetRemoteViewIds();
            var remoteViews = GetRemoteViews(remoteViewIds);

            var localSize = GetVideoSize(localView);
            var remoteSizes = new Size[remoteViews.Count];
            for (var id = 0; id < remoteSizes.Length; id++)
            {
                remoteSizes[id] = GetVideoSize(remoteViews[id]);
            }

            var width = Container.ActualWidth;
            var height = Container.ActualHeight;
            // The viewport excludes any visible scroll bar, so its size is added back and the
            // first pass measures the full area as if no bar were shown.
            if (Mode == LayoutMode.InlineOverflow && _ScrollViewer != null)
            {
                width = _ScrollViewer.ViewportWidth;
                height = _ScrollViewer.ViewportHeight;
                // if scroll bar is visible, treat it as lots of empty space
                if (_ScrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
                {
                    height += SystemParameters.HorizontalScrollBarHeight;
                }
                if (_ScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                {
                    width += SystemParameters.VerticalScrollBarWidth;
                }
            }

            var layout = GetLayout((int)width, (int)height, localView != null, remoteViews.Count, remoteViewIds, localSize, remoteSizes);
            var horizontalOverflow = false;
            var verticalOverflow = false;

            if (Mode == LayoutMode.InlineOverflow && _ScrollViewer != null)
            {
                if (Direction == LayoutDirection.Horizontal)
                {
                    // Horizontal overflow brings in a horizontal bar that takes height, so the
                    // layout is redone with that height removed. With a 17-pixel bar and 600
                    // available, the second pass uses 583.
                    if (layout.Width > width)
                    {
                        // compensate for scrollbar inclusion
                        height -= SystemParameters.HorizontalScrollBarHeight;
                        layout = GetLayout((int)width, (int)height, localView != null, remoteViews.Count, remoteViewIds, localSize, remoteSizes);
                        horizontalOverflow = true;
                    }
                }
                else
                {
                    if (layout.Height > height)
                    {
                        // compensate for scrollbar inclusion
                        width -= SystemParameters.VerticalScrollBarWidth;
                        layout = GetLayout((int)width, (int)height, localView != null, remoteViews.Count, remoteViewIds, localSize, remoteSizes);
                        verticalOverflow = true;
                    }
                }

                // Sets the canvas maximum to the larger of the laid-out extent and the available
                // size.
                Container.MaxWidth = Math.Max(layout.Width, (int)width);
                Container.MaxHeight = Math.Max(layout.Height, (int)height);
            }

            var localFrame = layout.LocalFrame;
            // Frames are applied to the wrapper Grid, not to the view itself.
            if (localView != null && localFrame != null)
            {
                // targeting parent grid (host view of element)
                localView = (Grid)localView.Parent;
                localView.Width = localFrame.Width;
                localView.Height = localFrame.Height;
                Canvas.SetTop(localView, localFrame.Y);
                Canvas.SetLeft(localView, localFrame.X);
                // In Overlay with 3 remotes, the local view gets z-index 3 and remotes 0 to 2. In
                // Inline the local view gets 0 and remotes 1 to 3.
                if (Mode == LayoutMode.Overlay)
                {
                    // local view goes on top
                    Panel.SetZIndex(localView, remoteViews.Count);
                }
                else if (Mode == LayoutMode.Inline)
                {
                    // local view goes on bottom
                    Panel.SetZIndex(localView, 0);
                }
            }

            var remoteFrames = layout.RemoteFrames;
            // Remote views and frames are paired by index, and a null view or frame is skipped.
            for (var id = 0; id < remoteFrames.Length; id++)
            {
                var remoteView = remoteViews[id];
                var remoteFrame = remoteFrames[id];
                if (remoteView != null && remoteFrame != null)
                {
                    // targeting parent grid (host view of element)
                    remoteView = (Grid)remoteView.Parent;
                    remoteView.Width = remoteFrame.Width;
                    remoteView.Height = remoteFrame.Height;
                    Canvas.SetTop(remoteView, remoteFrame.Y);
                    Canvas.SetLeft(remoteView, remoteFrame.X);
                    if (Mode == LayoutMode.Overlay)
                    {
                        // remote views are layered in order of array
                        Panel.SetZIndex(remoteView, id);
                    }
                    else if (Mode == LayoutMode.Inline)
                    {
                        // all remote views go on top
                        Panel.SetZIndex(remoteView, id + 1);
                    }
                }
            }

            // overflow compensation scrollbar visibility
            if (_ScrollViewer != null)
            {
                // A bar is enabled only in the direction that overflowed and disabled otherwise,
                // also outside InlineOverflow mode.
                _ScrollViewer.HorizontalScrollBarVisibility = horizontalOverflow ? ScrollBarVisibility.Visible : ScrollBarVisibility.Disabled;
                _ScrollViewer.VerticalScrollBarVisibility = verticalOverflow ? ScrollBarVisibility.Visible : ScrollBarVisibility.Disabled;
            }
        }

        /// <summary>
        /// Returns the source's size in device-independent units, or null for anything but an Image
        /// with a source. For a WriteableBitmap made at 96 DPI, as ImageSink makes, this equals the
        /// frame's pixel size.
        /// </summary>
        private Size GetVideoSize(FrameworkElement view)
        {
            if (view == null)
            {
                return null;
            }
            var viewImage = view as Image;
            if (viewImage == null)
            {
                return null;
            }
            var viewImageSource = viewImage.Source;
            if (viewImageSource == null)
            {
                return null;
            }
            return new Size((int)viewImageSource.Width, (int)viewImageSource.Height);
        }
    }
}

/*
 * A zoomable, pannable image viewer: it shows MainImage inside a ScrollViewer named scrollViewer
 * and keeps a Zoom factor, along with optional foreground and background images and brushes. The
 * mouse wheel zooms around the cursor. Space plus left drag, or a middle drag, pans the view. Tool
 * adorners on grid's adorner layer get the first chance at each wheel event, and they are told
 * about every zoom change and image change. Zoom and scroll changes are pushed to
 * ConnectedVisualizer, and two flags stop a pushed change from being sent back again. The image is
 * fitted to the viewport on load, and again when a new main image differs in size by 10% or more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Common.Tools;
using Common.Utils;


namespace UIElements.Controls
{
    /// <summary>
    /// Interaction logic for ImageVisualizer.xaml
    /// </summary>
    public partial class ImageVisualizer : UserControl, IImageVisualizer
    {
        /// <summary>
        /// The peer that receives this control's zoom and scroll offsets. The link goes one way per
        /// instance, so two visualizers mirror each other only if each one names the other.
        /// </summary>
        public static readonly DependencyProperty ConnectedVisualizerProperty = DependencyProperty.Register(
            "ConnectedVisualizer", typeof(ImageVisualizer), typeof(ImageVisualizer), new PropertyMetadata(OnConnectedVisualizerChanged));

        public ImageVisualizer ConnectedVisualizer
        {
            get { return (ImageVisualizer)GetValue(ConnectedVisualizerProperty); }
            set { SetValue(ConnectedVisualizerProperty, value); }
        }

        private static void OnConnectedVisualizerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { }

        public static readonly DependencyProperty ForegroundOpacityMaskProperty =
            DependencyProperty.Register(
                "ForegroundOpacityMask", 
                typeof(Brush),
                typeof(ImageVisualizer),
                new UIPropertyMetadata(default(Brush)));

        public Brush ForegroundOpacityMask
        {
            get { return (Brush)GetValue(ForegroundOpacityMaskProperty); }
            set { SetValue(ForegroundOpacityMaskProperty, value); }
        }

        public static readonly DependencyProperty FitSmallImagesProperty =
            DependencyProperty.Register(
                "FitSmallImages",
                typeof(bool),
                typeof(ImageVisualizer),
                new PropertyMetadata(false));

        /// <summary>
        /// When false, Fit caps the zoom at 1, so an image smaller than the viewport is shown at
        /// its real size rather than enlarged.
        /// </summary>
        public bool FitSmallImages
        {
            get { return (bool)GetValue(FitSmallImagesProperty); }
            set { SetValue(FitSmallImagesProperty, value); }
        }

        /// <summary>
        /// Defaults to 1.0. Every change goes through OnZoomChanged, which passes the new value on
        /// to the peer and to the tool adorners.
        /// </summary>
        public static DependencyProperty ZoomProperty =
            DependencyProperty.Register(
                "Zoom",
                typeof(double),
                typeof(ImageVisualizer),
                new PropertyMetadata(1.0, OnZoomChanged));

        public double Zoom
        {
            get { return (double)GetValue(ZoomProperty); }
            set { SetValue(ZoomProperty, value); }
        }
        /// <summary>
        /// Last cursor position during a pan, in scrollViewer coordinates. It is set when the pan
        /// button goes down inside the viewport and cleared on any button up, so it is null
        /// whenever no pan is in progress.
        /// </summary>
        private System.Windows.Point? lastDragPoint;
        System.Windows.Point _lastScrollPosition;

        System.Windows.Input.Cursor _grabbingCursor;
        System.Windows.Input.Cursor _handCursor;

        /// <summary>
        /// Two dimensions count as similar when each one is strictly less than 1.1 times the other.
        /// </summary>
        private const double SIMILARITY_COEF = 1.1;
        /// <summary>
        /// Wheel zoom-out stops once both the scaled pixel width and the scaled pixel height would
        /// fall below this value.
        /// </summary>
        private const double MIN_IMAGE_WIDTH = 150;

        /// <summary>
        /// Worked example: 1000 and 1090 are similar, because 1000 &lt; 1199 and 1090 &lt; 1100.
        /// 1000 and 1100 are not similar, because 1100 &lt; 1100 fails.
        /// </summary>
        private static bool AreDimensionsSimilar( int d1, int d2)
        {
            if ( d1 < d2 * SIMILARITY_COEF && d2 < d1 * SIMILARITY_COEF)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Never fits when the new image is null, and always fits when there was no previous image.
        /// Otherwise it fits only if the width or the height changed by about 10% or more, so
        /// swapping in a similar-sized image keeps the user's zoom and scroll.
        /// </summary>
        private static bool IsFitRequired( BitmapSource previousImage, BitmapSource curImage)
        {
            if ( curImage == null) 
            {
                return false;
            }
            if ( previousImage == null)
            {
                return true;
            }
            if ( ! AreDimensionsSimilar( previousImage.PixelWidth, curImage.PixelWidth))
            {
                return true;
            }
            if (!AreDimensionsSimilar(previousImage.PixelHeight, curImage.PixelHeight))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// The new zoom goes to the peer only when bNotifyScrollPosition is set; it is cleared
        /// while ZoomChangedHandler applies a zoom that came from the peer. Each IToolAdorner is
        /// then given the new level so that its drawing can follow the zoom.
        /// </summary>
        private static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ImageVisualizer visualizer = d as ImageVisualizer;
            if (visualizer != null)
            {
                if (visualizer.ConnectedVisualizer != null && visualizer.bNotifyScrollPosition)
                {
                    visualizer.ConnectedVisualizer.ZoomChangedHandler((double)e.NewValue);
                }

                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(visualizer.grid);
                if (adornerLayer != null)
                {
                    Adorner[] adorners = adornerLayer.GetAdorners(visualizer.grid);
                    if (adorners != null)
                    {
                        foreach (Adorner adorner in adorners)
                        {
                            IToolAdorner toolAdorner = adorner as IToolAdorner;
                            if ( toolAdorner != null 
                                && e.NewValue is double)
                            {
                                toolAdorner.SetZoomLevel( (double)e.NewValue);
                            }
                        }
                    }
                }
            }
        }

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(
                "BackgroundBrush",
                typeof(Brush),
                typeof(ImageVisualizer),
                new UIPropertyMetadata(default(Brush)));

        public Brush BackgroundBrush
        {
            get { return (Brush)GetValue(BackgroundBrushProperty); }
            set { SetValue(BackgroundBrushProperty, value); }
        }

        public static readonly DependencyProperty ForegroundImageProperty =
            DependencyProperty.Register(
                "ForegroundImage",
                typeof(BitmapSource),
                typeof(ImageVisualizer), 
                new PropertyMetadata());

        public BitmapSource ForegroundImage
        {
            get { return (BitmapSource)GetValue(ForegroundImageProperty); }
            set { SetValue(ForegroundImageProperty, value); }
        }

        public static readonly DependencyProperty MainImageProperty =
            DependencyProperty.Register("MainImage", typeof(BitmapSource), typeof(ImageVisualizer), 
            new PropertyMetadata( OnMainImageChanged));

        public BitmapSource MainImage
        {
            get { return (BitmapSource)GetValue(MainImageProperty); }
            set { SetValue(MainImageProperty, value); }
        }

        /// <summary>
        /// Fit runs first, so its Zoom change reaches the adorners through OnZoomChanged before
        /// they receive the new image through ImageUpdated.
        /// </summary>
        private static void OnMainImageChanged( DependencyObject  d, DependencyPropertyChangedEventArgs e)
        {
            ImageVisualizer visualizer = d as ImageVisualizer;

            if ( IsFitRequired( e.OldValue as BitmapSource, e.NewValue as BitmapSource) && visualizer != null)
            {
                visualizer.Fit();
            }

            if ( visualizer != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(visualizer.grid);
                if (adornerLayer != null)
                {
                    Adorner[] adorners = adornerLayer.GetAdorners(visualizer.grid);
                    if (adorners != null)
                    {
                        foreach (Adorner adorner in adorners)
                        {
                            IToolAdorner toolAdorner = adorner as IToolAdorner;
                            if (toolAdorner != null)
                            {
                                toolAdorner.ImageUpdated( e.NewValue as BitmapSource, true);
                            }
                        }
                    }
                }
            }
        }

        public static readonly DependencyProperty BackgroundImageProperty =
            DependencyProperty.Register("BackgroundImage", typeof(BitmapSource), typeof(ImageVisualizer), new PropertyMetadata());



        public BitmapSource BackgroundImage
        {
            get { return (BitmapSource)GetValue(BackgroundImageProperty); }
            set { SetValue(BackgroundImageProperty, value); }
        }
        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.Register(
                "ForegroundBrush",
                typeof(Brush),
                typeof(ImageVisualizer),
                new UIPropertyMetadata(default(Brush)));

        public Brush ForegroundBrush
        {
            get { return (Brush)GetValue(ForegroundBrushProperty); }
            set { SetValue(ForegroundBrushProperty, value); }
        }

        /// <summary>
        /// bReactScrollPosition: when false, pushes from the peer are ignored.
        /// bNotifyScrollPosition: when false, this control does not forward its own changes. Both
        /// start true and are only cleared for a short time around updates made by the control
        /// itself.
        /// </summary>
        bool bReactScrollPosition;
        bool bNotifyScrollPosition;
        /// <summary>
        /// Set only after a Loaded event in which the control has a non-zero size, so a Loaded
        /// event that runs before layout will fit the image again on the next load.
        /// </summary>
        bool _controlLoaded;

        /// <summary>
        /// Called by the peer. Forwarding is switched off while the zoom is set, so OnZoomChanged
        /// does not send the value straight back and start a loop between the two controls.
        /// </summary>
        private void ZoomChangedHandler(double in_dNewZoom)
        {
            if ( bReactScrollPosition)
            {
                bNotifyScrollPosition = false;
                this.Zoom = in_dNewZoom;
                bNotifyScrollPosition = true;
            }
        }

        /// <summary>
        /// Called by the peer with its offsets. Forwarding is switched off while the offsets are
        /// applied.
        /// </summary>
        private void ScrollChangedHandler( double in_dHorizontalOffset, double in_dVerticalOffset)
        {
            if (bReactScrollPosition)
            {
                bNotifyScrollPosition = false;
                
                scrollViewer.ScrollToHorizontalOffset(in_dHorizontalOffset);
                scrollViewer.ScrollToVerticalOffset(in_dVerticalOffset);
                
                bNotifyScrollPosition = true;
            }
        }

        /// <summary>
        /// Both flags start out true. The mouse handlers are attached to scrollViewer: the wheel
        /// and button-down handlers use the preview (tunnelling) events, and the button-up handler
        /// runs for every mouse button.
        /// </summary>
        public ImageVisualizer()
        {
            this.bNotifyScrollPosition = bReactScrollPosition = true;
            _controlLoaded = false;

            InitializeComponent();

            scrollViewer.PreviewMouseWheel += new MouseWheelEventHandler(OnPreviewMouseWheel);
            scrollViewer.MouseUp += new MouseButtonEventHandler(OnMouseLeftButtonUp);
            scrollViewer.PreviewMouseDown += new MouseButtonEventHandler(OnMouseLeftButtonDown);
            scrollViewer.MouseMove += new MouseEventHandler(OnMouseMove);

            scrollViewer.ScrollChanged += new System.Windows.Controls.ScrollChangedEventHandler(OnScrollViewerScrollChanged);

            _handCursor = Utils.CreateCursorFromResource("UIElements", "Resources/Cursors/hand.cur");
            _grabbingCursor = Utils.CreateCursorFromResource("UIElements", "Resources/Cursors/handclose.cur");

            // Loaded can fire more than once. Fit is repeated until a load with real size is seen,
            // and after that later loads keep the current zoom.
            this.Loaded += delegate
            {
                if (!_controlLoaded)
                {
                    Fit();
                    if (this.ActualWidth != 0 && this.ActualHeight != 0)
                    {
                        _controlLoaded = true;
                    }
                }
            };
        }

        /// <summary>
        /// Forwards scrolls done by the user, or by the control itself, to the peer unless
        /// forwarding is switched off, and records the new position.
        /// </summary>
        private void OnScrollViewerScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            if (ConnectedVisualizer != null && bNotifyScrollPosition)
            {
                ConnectedVisualizer.ScrollChangedHandler(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            }
            _lastScrollPosition = new System.Windows.Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
        }

        /// <summary>
        /// A tool adorner is given the current zoom before it is added, so it starts at the right
        /// scale. Returns true even when grid has no adorner layer and nothing was added.
        /// </summary>
        public bool AddAdorner(Adorner adorner)
        {
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(grid);
            IToolAdorner toolAdorner = adorner as IToolAdorner;
            if ( toolAdorner != null)
            {
                toolAdorner.SetZoomLevel( this.Zoom);
            }
            if ( adornerLayer != null)
            {
                adornerLayer.Add( adorner);
            }
            return true;
        }

        /// <summary>
        /// Removes only the adorners that implement IToolAdorner; all other adorners on grid stay.
        /// It returns without doing anything when there is no adorner layer or no adorners.
        /// </summary>
        public void ClearTools()
        {
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(grid);

            if (adornerLayer == null)
            {
                return;
            }

            Adorner[] adorners = adornerLayer.GetAdorners(grid);

            if (adorners == null)
            {
                return;
            }

            foreach (Adorner adorner in adorners)
            {
                if (adorner is IToolAdorner)
                {
                    adornerLayer.Remove(adorner);
                }
            }
        }

        public UIElement GetUIElement()
        {
            return grid;
        }

        /// <summary>
        /// The origin of the visible area, in the scroll content's coordinates.
        /// </summary>
        public System.Windows.Point TopLeft
        {
            get
            {
                return new System.Windows.Point(this.scrollViewer.HorizontalOffset, this.scrollViewer.VerticalOffset);
            }
        }

        /// <summary>
        /// For each axis that can scroll, the value is the offset plus the viewport size, e.g.
        /// offset 200 and viewport 500 give 700. An axis that cannot scroll falls back to grid's
        /// Width or Height.
        /// </summary>
        public System.Windows.Point BottomRight
        {
            get
            {
                System.Windows.Point point = new System.Windows.Point(grid.Width, grid.Height);
                if (scrollViewer.ScrollableWidth != 0)
                {
                    point.X = scrollViewer.HorizontalOffset + scrollViewer.ViewportWidth;
                }
                if (scrollViewer.ScrollableHeight != 0)
                {
                    point.Y = scrollViewer.VerticalOffset + scrollViewer.ViewportHeight;
                }

                return point;
            }
        }

        /// <summary>
        /// While Space or the middle button is held, the content follows the cursor. A 10 px move
        /// to the right lowers the horizontal offset by 10. The new offsets are pushed to the peer
        /// straight away.
        /// </summary>
        private void OnMouseMove( object sender, MouseEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.Space) || e.MiddleButton == MouseButtonState.Pressed)
            {
                if (lastDragPoint.HasValue)
                {
                    System.Windows.Point posNow = e.GetPosition(scrollViewer);

                    double dX = posNow.X - lastDragPoint.Value.X;
                    double dY = posNow.Y - lastDragPoint.Value.Y;

                    lastDragPoint = posNow;

                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - dX);
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - dY);

                    bReactScrollPosition = false;

                    if (ConnectedVisualizer != null && bNotifyScrollPosition)
                    {
                        ConnectedVisualizer.ScrollChangedHandler(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
                    }

                    bReactScrollPosition = true;
                }
            }
        }

        /// <summary>
        /// Runs on preview button-down for every button. The condition groups as (Space and Left)
        /// or Middle. A pan starts only for a press inside the viewport, which leaves the
        /// scrollbars usable. The event is marked handled, so the press does not reach the content.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.Space) && e.ChangedButton == MouseButton.Left || e.ChangedButton == MouseButton.Middle)
            {
                scrollViewer.Cursor = _grabbingCursor;
                System.Windows.Point pos = e.GetPosition(scrollViewer);

                if (pos.X <= scrollViewer.ViewportWidth && pos.Y < scrollViewer.ViewportHeight)
                {
                    this.lastDragPoint = pos;
                    Mouse.Capture(scrollViewer);
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Raises the same wheel event on each tool adorner in turn, stopping at the first one that
        /// handles it, and reports whether any did.
        /// </summary>
        private bool SendMouseWheelToAdorners( MouseWheelEventArgs e)
        {
            AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(grid);

            if (adornerLayer == null)
            {
                return false;
            }

            Adorner[] adorners = adornerLayer.GetAdorners(grid);

            if (adorners == null)
            {
                return false;
            }

            foreach( Adorner adorner in adorners)
            {
                if (adorner is IToolAdorner)
                {
                    adorner.RaiseEvent(e);
                    if ( e.Handled)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Guard against re-entry while the wheel event is being raised on the adorners, in case it
        /// is routed back to this handler.
        /// </summary>
        bool _handleMouseEvent = true;

        /// <summary>
        /// Zooms only when no adorner took the event and an image is present. Wheel down (negative
        /// Delta) multiplies the zoom by 1.2, and wheel up divides it by 1.2.
        /// </summary>
        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_handleMouseEvent)
            {
                return;
            }

            _handleMouseEvent = false;

            // first let ROIs process event
            if (SendMouseWheelToAdorners(e))
            {
                _handleMouseEvent = true;
                return;
            }

            _handleMouseEvent = true;

            if (MainImage == null)
            {
                return;
            }

            Point curPosition = Mouse.GetPosition(grid);

            double oldZoom = this.Zoom;
            double zoom = this.Zoom;

            if (e.Delta < 0)
            {
                zoom = this.Zoom * 1.2;
            }

            if (e.Delta > 0)
            {
                zoom = this.Zoom / 1.2;
            }

            // A Delta of 0 leaves the zoom unchanged and ends the event here.
            if (Math.Abs(zoom - this.Zoom) < 0.00001)
            {
                e.Handled = true;
                return; // no change!
            }

            if ( zoom > 16)
            {
                e.Handled = true;
                return;
            }

            if (zoom <= 0.01)
            {
                e.Handled = true;
                return;
            }

            // Zoom-out stops once both scaled dimensions drop below 150. Example with a 1000x800
            // image at zoom 0.2: the next step, 0.167, gives 167x133 and is allowed. The step
            // after that, 0.139, gives 139x111 and is refused.
            if ((MainImage != null) && (MainImage.PixelHeight * zoom < MIN_IMAGE_WIDTH) && (MainImage.PixelWidth * zoom < MIN_IMAGE_WIDTH) && (zoom < 1))
            {
                e.Handled = true;
                return;
            }

            double currentHorizontalOffset = scrollViewer.HorizontalOffset;
            double currentVerticalOffset = scrollViewer.VerticalOffset;
            Point pos = e.GetPosition(grid);

            // Keeps the content point under the cursor fixed. Example: offset 100, cursor at
            // content X 300, factor 1.2. The new offset is 360 - 200 = 160, so the point stays 200
            // px into the viewport.
            double zoomChangeFactor = zoom / oldZoom;

            // Pushes from the peer are ignored while zooming here, and the computed offsets are
            // sent to the peer directly.
            bReactScrollPosition = false;
            this.Zoom = zoom;
            scrollViewer.ScrollToHorizontalOffset(pos.X * zoomChangeFactor - (pos.X - currentHorizontalOffset));
            scrollViewer.ScrollToVerticalOffset(pos.Y * zoomChangeFactor - (pos.Y - currentVerticalOffset));
            if ( ConnectedVisualizer != null && bNotifyScrollPosition)
            {
                ConnectedVisualizer.ScrollChangedHandler(
                    pos.X * zoomChangeFactor - (pos.X - currentHorizontalOffset), 
                    pos.Y * zoomChangeFactor - (pos.Y - currentVerticalOffset));
            }
            bReactScrollPosition = true;

            e.Handled = true;
        }

        /// <summary>
        /// Runs on button-up for every button. If Space is still held, the hand cursor comes back,
        /// ready for another drag. A middle release, or the end of a drag after Space was let go,
        /// restores the arrow. The drag point is always cleared.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.Space))
            {
                scrollViewer.Cursor = _handCursor;
                scrollViewer.ReleaseMouseCapture();
            }

            // A pan also ends when Space was let go before the button.
            if (e.ChangedButton == MouseButton.Middle || (lastDragPoint.HasValue && !Keyboard.IsKeyDown(Key.Space)))
            {
                scrollViewer.Cursor = Cursors.Arrow;
                scrollViewer.ReleaseMouseCapture();
            }

            this.lastDragPoint = null;
        }

        /// <summary>
        /// Uses the smaller of the two viewport-to-image ratios, leaving a 15 px margin. Example: a
        /// 815x615 viewport and a 1600x1200 image give min(600/1200, 800/1600) = 0.5.
        /// </summary>
        private void Fit()
        {
            if (MainImage == null)
            {
                return;
            }

            double width = MainImage.PixelWidth;
            double height = MainImage.PixelHeight;

            double zoom = Math.Min((scrollViewer.ViewportHeight - 15) / height, (scrollViewer.ViewportWidth - 15) / width);
            // Before layout the viewport is 0, which makes the ratio negative, so the explicit
            // Height and Width of scrollViewer are used instead.
            if (zoom < 0.00001)
            {
                zoom = Math.Min((scrollViewer.Height - 15) / height, (scrollViewer.Width - 15) / width);
            }

            // If those are unset, the ratio is NaN and the zoom falls back to 1.
            if (Double.IsNaN(zoom))
            {
                zoom = 1;
            }

            if (!FitSmallImages && zoom > 1)
            {
                zoom = 1;
            }

            this.Zoom = zoom;
        }

        /// <summary>
        /// Shows the open hand only on the first Space press; auto-repeat key events are ignored.
        /// </summary>
        private void Visualizer_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space && !e.IsRepeat)
            {
                scrollViewer.Cursor = _handCursor;
                e.Handled = true;
            }
        }

        private void Visualizer_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                scrollViewer.Cursor = Cursors.Arrow;
                e.Handled = true;
            }
        }

    }
}

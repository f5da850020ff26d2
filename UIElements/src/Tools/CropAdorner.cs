/*
 * Lets the user draw, move and resize one crop rectangle over an image element, and mirrors it
 * into a CropViewModel. The rectangle is kept in image units in _cropRectangles: mouse and thumb
 * deltas are divided by zoom on the way in, and SetThumbPos, DrawRect and DrawDarkArea multiply by
 * zoom on the way out. A left press starts a rubber-band drag (AdornerMouseDown, then
 * AdornerMouseMove through UpdateDrawingRect, then AdornerMouseUp), after which StartCropEdit
 * switches to edit mode, where nine thumbs resize or move the rectangle through HandleThumb. Each
 * change is written to the view model as rounded integers plus a normalized rectangle, while
 * _reactChanges mutes the PropertyChanged echo; other view-model changes flow back into the
 * rectangle. OnRender draws the grid, then dims the area outside the crop and outlines it.
 */
namespace UIElements.Tools
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Waf.Foundation;
    using Common.Tools;
    using System.Collections.Generic;

    /// <summary>
    /// CropAdorner.
    /// Source: http://msdn.microsoft.com/en-us/library/aa970773.aspx
    /// </summary>
    public class CropAdorner : Adorner, Common.Tools.IToolAdorner
    {
        /// <summary>
        /// Guard for the view-model PropertyChanged handler: it is false while this class writes
        /// Left/Top/Width/Height itself, so those rounded values are not read back over the exact
        /// rectangle. It starts false, so view-model changes are ignored until a drag, a thumb move
        /// or a mouse-up first sets it true.
        /// </summary>
        bool _reactChanges;

        /// <summary>
        /// Crop rectangles in image units (element coordinates divided by zoom); with
        /// RECTANGLES_COUNT of 1 only index 0 exists.
        /// </summary>
        Rect[] _cropRectangles;

        private class CropThumb : Thumb
        {
            /// <summary>
            /// Side length in pixels of the square handle, also used to centre it on its point.
            /// </summary>
            int _cpx;

            /// <summary>
            /// The size is fixed at construction; BuildAdornerCorner passes 10.
            /// </summary>
            internal CropThumb(int cpx)
            {
                this._cpx = cpx;

                SnapsToDevicePixels = true;
            }

            protected override Visual GetVisualChild(int index)
            {
                return null;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                // Draws a white square with a black one-pixel outline at the thumb's own origin,
                // so SetPos decides where it appears.
                drawingContext.DrawRectangle(
                    Brushes.White,
                    new Pen(Brushes.Black, 1),
                    new Rect(new Size(_cpx, _cpx)));
            }

            internal void SetPos(Point p)
            {
                // Centres the square on p. With _cpx of 10 the integer half is 5, so a corner at
                // (100, 40) gives a box from (95, 35) to (105, 45).
                Arrange(new Rect(p.X - _cpx / 2, p.Y - _cpx / 2, _cpx, _cpx));
            }
        }

        /// <summary>
        /// One thumb per rectangle in each array, indexed by the same number that is stored in each
        /// thumb's Tag.
        /// </summary>
        private CropAdorner.CropThumb[] topLeft, topRight, bottomLeft, bottomRight;
        private Thumb[] left, right, top, bottom;
        /// <summary>
        /// Invisible thumbs covering the whole rectangle; dragging one moves the crop without
        /// resizing it.
        /// </summary>
        private Thumb[] all;

        /// <summary>
        /// Image bounds in image units, recomputed at the start of each HandleThumb call from the
        /// adorned element's size.
        /// </summary>
        double m_dMaxWidth, m_dMaxHeight;
        public IImageVisualizer Visualizer { private get; set; }
        /// <summary>
        /// Null when the data context passed to the constructor is not a CropViewModel; every
        /// view-model access below is guarded for that case.
        /// </summary>
        CropViewModel _cropViewModel;

        /// <summary>
        /// Scale from image units to element pixels: incoming positions are divided by it and drawn
        /// geometry is multiplied by it.
        /// </summary>
        public double zoom { get; set; }

        /// <summary>
        /// Takes the new zoom only when it is not within 1E-5 of zero; otherwise nothing changes
        /// and false is returned. The zoom is a divisor throughout this class.
        /// </summary>
        public bool SetZoomLevel(double in_dZoom)
        {
            if (Math.Abs(in_dZoom) > 1E-5)
            {
                zoom = in_dZoom;
                // The grid drawer gets the same zoom so grid lines stay aligned with the crop.
                _gridDrawer.Zoom = zoom;
                return true;
            }

            return false;
        }

        public bool ImageUpdated(System.Windows.Media.Imaging.BitmapSource image, bool isMainImage)
        {
            return true;
        }

        /// <summary>
        /// Applies one drag delta to rectangle rectNumber. drcL and drcT say how much Left and Top
        /// move per unit of dx and dy, and drcW and drcH how much Width and Height change. For
        /// example bottom-left (1, 0, -1, 1) with dx = -5 moves Left by -5 and widens by 5.
        /// bKeepSize selects moving instead of resizing. Afterwards the view model, the thumbs and
        /// the rendering are updated.
        /// </summary>
        private void HandleThumb(double drcL, double drcT, double drcW, double drcH, double dx, double dy, bool bKeepSize, int rectNumber)
        {
            m_dMaxWidth = AdornedElement.DesiredSize.Width / zoom;
            m_dMaxHeight = AdornedElement.DesiredSize.Height / zoom;

            Rect oldRect = _cropRectangles[rectNumber];

            // In square mode the larger of the two deltas is used on both axes (ties go to dx).
            // Where a pair of factors has opposite signs, one of them is negated so that both axes
            // change in the same direction.
            if (_cropViewModel != null && _cropViewModel.IsSquareSize && !bKeepSize)
            {
                if (Math.Abs(Math.Max(Math.Abs(dx), Math.Abs(dy)) - Math.Abs(dx)) < 0.00001)
                {
                    dy = dx;
                    if ((drcT * drcL) < 0)
                    {
                        drcT = -drcT;
                    }

                    if ((drcW * drcH) < 0)
                    {
                        drcH = -drcH;
                    }
                }
                else
                {
                    dx = dy;
                    if ((drcT * drcL) < 0)
                    {
                        drcL = -drcL;
                    }

                    if ((drcW * drcH) < 0)
                    {
                        drcW = -drcW;
                    }
                }
            }

            // Converts the screen-pixel delta into image units before it is applied to the stored
            // rectangle.
            dx /= zoom;
            dy /= zoom;

            // Stops a size from going negative: width 20 with drcW = -1 and dx = 30 gives dx = -20
            // / -1 = 20, so the width ends at 0. The division is only reached when drcW is
            // nonzero, because a Rect width is never negative.
            if (oldRect.Width + drcW * dx < 0)
            {
                dx = -oldRect.Width / drcW;
            }

            if (oldRect.Height + drcH * dy < 0)
            {
                dy = -oldRect.Height / drcH;
            }

            if (!bKeepSize)
            {
                // Resizing: the edges move by the scaled deltas and the result is then cut to the
                // image bounds, so no edge can leave the image.
                oldRect = new Rect(
                    oldRect.Left + drcL * dx,
                    oldRect.Top + drcT * dy,
                    oldRect.Width + drcW * dx,
                    oldRect.Height + drcH * dy);

                oldRect.Intersect(new Rect(0, 0, m_dMaxWidth, m_dMaxHeight));
            }
            else
            {
                // Moving: drcW and drcH are 0 here (from HandleAll), so only the position changes,
                // clamped so the whole rectangle stays inside the image. The right and bottom
                // clamps run last and win when the rectangle is larger than the image.
                double dNewL = oldRect.Left + drcL * dx;
                double dNewT = oldRect.Top + drcT * dy;

                if (dNewL < 0)
                {
                    dNewL = 0;
                }

                if (dNewL + oldRect.Width > m_dMaxWidth)
                {
                    dNewL = m_dMaxWidth - oldRect.Width;
                }

                if (dNewT < 0)
                {
                    dNewT = 0;
                }

                if (dNewT + oldRect.Height > m_dMaxHeight)
                {
                    dNewT = m_dMaxHeight - oldRect.Height;
                }

                oldRect = new Rect(
                    dNewL,
                    dNewT,
                    oldRect.Width + drcW * dx,
                    oldRect.Height + drcH * dy);
            }

            _cropRectangles[rectNumber] = oldRect;

            // Mutes the PropertyChanged handler so the rounded integers written next do not
            // overwrite the exact rectangle just stored.
            _reactChanges = false;

            if (_cropViewModel != null)
            {
                // (int)(v + 0.5) rounds non-negative values half up, so 12.5 becomes 13 and 12.49
                // becomes 12.
                _cropViewModel.Left = (int)(oldRect.X + 0.5);
                _cropViewModel.Top = (int)(oldRect.Y + 0.5);
                _cropViewModel.Height = (int)(oldRect.Height + 0.5);
                _cropViewModel.Width = (int)(oldRect.Width + 0.5);
                BuildNormalizedRect();
            }

            _reactChanges = true;

            SetThumbsPos();
            InvalidateVisual();
        }

        /// <summary>
        /// Corner and side handlers all follow one pattern: apply this handle's factors and, with
        /// Alt held, send the negated delta to the opposite handle so that the rectangle grows or
        /// shrinks symmetrically. processAlt = false on the mirrored call stops the two handlers
        /// from calling each other again.
        /// </summary>
        private void HandleBottomLeft(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            // The rectangle index comes from the Tag that the constructor set to the thumb's array
            // index.
            if (sender is CropThumb)
            {
                HandleThumb(1, 0, -1, 1, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleTopRight(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }

        private void HandleBottomRight(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            if (sender is CropThumb)
            {
                HandleThumb(0, 0, 1, 1, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleTopLeft(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }

        private void HandleTopRight(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            if (sender is CropThumb)
            {
                HandleThumb(0, 1, 1, -1, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleBottomLeft(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }

        private void HandleTopLeft(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            if (sender is CropThumb)
            {
                HandleThumb(1, 1, -1, -1, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleBottomRight(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }

        private void HandleTop(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            if (sender is Thumb)
            {
                HandleThumb(0, 1, 0, -1, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleBottom(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }

        private void HandleLeft(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            if (sender is Thumb)
            {
                HandleThumb(1, 0, -1, 0, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleRight(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }

        /// <summary>
        /// Example with Alt: dx = +4 here adds 4 to Width, then HandleLeft gets -4, which moves
        /// Left by -4 and adds another 4, so the width grows by 8 and the centre stays put.
        /// </summary>
        private void HandleRight(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            if (sender is Thumb)
            {
                HandleThumb(0, 0, 1, 0, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleLeft(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }

        private void HandleBottom(object sender, DragDeltaEventArgs args, bool processAlt = true)
        {
            Thumb s = sender as Thumb;
            if (sender is Thumb)
            {
                HandleThumb(0, 0, 0, 1, args.HorizontalChange, args.VerticalChange, false, (int)s.Tag);
            }

            if (((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) && processAlt)
            {
                HandleTop(sender, new DragDeltaEventArgs(-args.HorizontalChange, -args.VerticalChange), false);
            }
        }


        /// <summary>
        /// Moving has no Alt mirror; the factors (1, 1, 0, 0) with bKeepSize shift Left and Top by
        /// the delta and keep the size.
        /// </summary>
        private void HandleAll(object sender, DragDeltaEventArgs args)
        {
            Thumb s = sender as Thumb;
            if (sender is Thumb)
            {
                HandleThumb(1, 1, 0, 0, args.HorizontalChange, args.VerticalChange, true, (int)s.Tag);
            }
        }

        private Pen _blackPen = new Pen(Brushes.Black, 1);
        /// <summary>
        /// Light, mostly transparent pen for the one-pixel lines of the centre cross in DrawRect.
        /// </summary>
        private Pen _crossPen = new Pen(new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), 1);
        /// <summary>
        /// Dark, mostly transparent fill for the wider bars behind those lines, so the cross shows
        /// on both light and dark images.
        /// </summary>
        private Brush _crossBrush = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0));

        /// <summary>
        /// CropAdorner
        /// </summary>
        /// <param name="adornedElement">UI element to adorn</param>
        public CropAdorner(UIElement adornedElement, object dataContext) : base(adornedElement)
        {
            // Pixel snapping and aliased edges keep the one-pixel outlines and thumbs crisp.
            SnapsToDevicePixels = true;
            VisualEdgeMode = EdgeMode.Aliased;
            zoom = 1.0;
            _gridDrawer = new GridDrawer();

            // No rectangle is being edited yet; the first press and release on the adorner creates
            // one, unless OnInitialized finds a crop already defined.
            bCropRectangleSet = false;

            _cropRectangles = new Rect[RECTANGLES_COUNT];
            _cropViewModel = dataContext as CropViewModel;

            // G cycles the grid colour through the values up to White, then wraps to Transparent.
            // CurGridColor is static on GridDrawer, so every adorner shares the choice.
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.G)
                {
                    GridDrawer.CurGridColor = GridDrawer.CurGridColor + 1;
                    if (GridDrawer.CurGridColor > GridDrawer.GridColor.White)
                    {
                        GridDrawer.CurGridColor = GridDrawer.GridColor.Transparent;
                    }

                    e.Handled = true;
                    this.InvalidateVisual();
                }
            };

            this.MouseLeftButtonDown +=
            new MouseButtonEventHandler(this.AdornerMouseDown);

            this.MouseLeftButtonUp +=
                new MouseButtonEventHandler(this.AdornerMouseUp);

            this.MouseMove +=
new MouseEventHandler(this.AdornerMouseMove);

            // Needed for the KeyDown and PreviewKeyDown handlers, since key events go to the
            // focused element; the mouse handlers call Keyboard.Focus(this).
            this.Focusable = true;

            this.KeyDown +=
                new KeyEventHandler(this.AdornerKeyDown);

            // Holds the thumbs as the adorner's visual children, served through
            // VisualChildrenCount and GetVisualChild.
            visualChildren = new VisualCollection(this);

            all = new Thumb[RECTANGLES_COUNT];
            left = new Thumb[RECTANGLES_COUNT];
            right = new Thumb[RECTANGLES_COUNT];
            top = new Thumb[RECTANGLES_COUNT];
            bottom = new Thumb[RECTANGLES_COUNT];
            topLeft = new CropThumb[RECTANGLES_COUNT];
            topRight = new CropThumb[RECTANGLES_COUNT];
            bottomLeft = new CropThumb[RECTANGLES_COUNT];
            bottomRight = new CropThumb[RECTANGLES_COUNT];

            // Children are added in this order, and later visuals draw and hit-test above earlier
            // ones, so corners sit above sides and sides above the full-area move thumb.
            for (int i = 0; i < RECTANGLES_COUNT; ++i)
            {
                BuildSideAdorner(ref all[i], Cursors.SizeAll);
                BuildSideAdorner(ref left[i], Cursors.SizeWE);
                BuildSideAdorner(ref right[i], Cursors.SizeWE);
                BuildSideAdorner(ref top[i], Cursors.SizeNS);
                BuildSideAdorner(ref bottom[i], Cursors.SizeNS);

                BuildAdornerCorner(ref topLeft[i], Cursors.SizeNWSE);
                BuildAdornerCorner(ref topRight[i], Cursors.SizeNESW);
                BuildAdornerCorner(ref bottomLeft[i], Cursors.SizeNESW);
                BuildAdornerCorner(ref bottomRight[i], Cursors.SizeNWSE);

                bottomLeft[i].DragDelta += (s, e) =>
                {
                    HandleBottomLeft(s, e, true);
                };

                bottomRight[i].DragDelta += (s, e) =>
                {
                    HandleBottomRight(s, e, true);
                };

                topLeft[i].DragDelta += (s, e) =>
                {
                    HandleTopLeft(s, e, true);
                };

                topRight[i].DragDelta += (s, e) =>
                {
                    HandleTopRight(s, e, true);
                };

                top[i].DragDelta += (s, e) =>
                {
                    HandleTop(s, e, true);
                };

                bottom[i].DragDelta += (s, e) =>
                {
                    HandleBottom(s, e, true);
                };


                right[i].DragDelta += (s, e) =>
                {
                    HandleRight(s, e, true);
                };

                left[i].DragDelta += (s, e) =>
                {
                    HandleLeft(s, e, true);
                };

                all[i].DragDelta += (s, e) =>
                {
                    HandleAll(s, e);
                };

                // The handlers read this Tag back as the rectangle index for HandleThumb.
                bottomLeft[i].Tag = i;
                bottomRight[i].Tag = i;
                topLeft[i].Tag = i;
                topRight[i].Tag = i;
                top[i].Tag = i;
                bottom[i].Tag = i;
                right[i].Tag = i;
                left[i].Tag = i;
                all[i].Tag = i;
            }
        }



        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // Without a view model there is nothing to subscribe to or seed from.
            if (_cropViewModel == null)
            {
                return;
            }

            _cropViewModel.PropertyChanged += (s, ev) =>
            {
                // Only these properties affect the rectangle; changes to others are ignored.
                List<string> l = new List<string>() { "Left", "Top", "Width", "Height", "IsCropDefined" };
                if (_reactChanges && l.Any(p => ev.PropertyName == p))
                {
                    // Copies the view-model integers into rectangle 0 so that edits made elsewhere
                    // show on screen.
                    _cropRectangles[0] = new Rect(_cropViewModel.Left, _cropViewModel.Top, _cropViewModel.Width, _cropViewModel.Height);

                    // Clearing IsCropDefined hides the thumbs and leaves edit mode, so the next
                    // press starts a new drag.
                    if ((ev.PropertyName == "IsCropDefined") && !_cropViewModel.IsCropDefined)
                    {
                        ShowAdorners(false);
                        bCropRectangleSet = false;
                    }

                    SetThumbsPos();
                    InvalidateVisual();
                }
            };

            // A crop already defined in the view model goes straight into edit mode with its
            // thumbs shown.
            if (_cropViewModel.IsCropDefined)
            {
                _cropRectangles[0] = new Rect(_cropViewModel.Left, _cropViewModel.Top, _cropViewModel.Width, _cropViewModel.Height);

                this.StartCropEdit();
            }
        }

        /// <summary>
        /// Sets the visibility of every thumb for the chosen rectangles. Showing touches only
        /// rectangle 0; hiding uses a zero-filled array of RECTANGLES_COUNT entries, which with a
        /// count of 1 is also just index 0.
        /// </summary>
        private void ShowAdorners(bool in_bShow)
        {
            var v = Visibility.Hidden;
            if (in_bShow)
            {
                v = Visibility.Visible;
            }

            var rectangleIndices = new int[RECTANGLES_COUNT];
            if (in_bShow)
            {
                rectangleIndices = new int[1] { 0 };
            }

            foreach (var i in rectangleIndices)
            {
                bottomLeft[i].Visibility = v;
                bottomRight[i].Visibility = v;
                topLeft[i].Visibility = v;
                topRight[i].Visibility = v;
                top[i].Visibility = v;
                bottom[i].Visibility = v;
                right[i].Visibility = v;
                left[i].Visibility = v;
                all[i].Visibility = v;
            }
        }

        private void AdornerKeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Shift during a drag recomputes the rectangle at once from the current mouse
            // position, so the square constraint applies without moving the mouse.
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                if (this.IsMouseCaptured)
                {
                    var currentPoint = Mouse.GetPosition(this);
                    UpdateDrawingRect(currentPoint);
                    e.Handled = true;
                }
            }

            // Return is marked handled while a crop is being edited, so it goes no further than
            // the adorner.
            if (e.Key == Key.Return && bCropRectangleSet)
            {
                e.Handled = true;
            }
        }

        // Handler for drag starting.
        private void AdornerMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any left press that reaches the adorner starts a new rubber-band drag and drops edit
            // mode.
            Keyboard.Focus(this);
            startDrag = e.GetPosition(this);

            _currentCropRect = MONO_RECT;
            // A click without a move puts back the current rectangle.
            rectPossibleCrop = _cropRectangles[MONO_RECT];
            // The start point is stored in image units, like the rectangles.
            startDrag.X /= zoom;
            startDrag.Y /= zoom;

            bCropRectangleSet = false;
            // Thumbs are hidden during the drag; the flag is cleared first so that
            // AdornerMouseMove draws instead of returning early.
            ShowAdorners(false);

            if (!this.IsMouseCaptured)
            {
                // Capturing keeps move and release events coming even when the pointer leaves the
                // adorner.
                this.CaptureMouse();
            }

            this.Cursor = Cursors.Cross;

            e.Handled = true;
        }

        // Handler for drag ending.
        private void AdornerMouseUp(object sender, MouseButtonEventArgs e)
        {
            // In edit mode the release belongs to a thumb drag, and the rectangle is already up to
            // date.
            if (bCropRectangleSet)
            {
                return;
            }

            Keyboard.Focus(this);

            // Release the mouse capture and stop tracking it.
            if (this.IsMouseCaptured)
            {
                this.ReleaseMouseCapture();

                // rectPossibleCrop holds the rectangle from the last UpdateDrawingRect call, or
                // the current one when the mouse did not move.
                _cropRectangles[MONO_RECT] = rectPossibleCrop;

                this.StartCropEdit();

                // From here on, view-model changes made elsewhere are copied into the rectangle.
                _reactChanges = true;

                e.Handled = true;
            }
        }

        /// <summary>
        /// The flag must be set before SetThumbsPos, which does nothing while it is false.
        /// </summary>
        private void StartCropEdit()
        {
            bCropRectangleSet = true;
            ShowAdorners(true);

            SetThumbsPos();
            InvalidateVisual();
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Writes the view-model crop as a fraction of FullResolution. If the element's size in
        /// image units differs from FullResolution by 0.001 or more, the image is taken to be
        /// centred inside the full resolution and the position is shifted by half the difference.
        /// For example, full width 4000, element width 3000 and Left 100 give x = 600, so X is
        /// 0.15; Width 1000 gives 0.25.
        /// </summary>
        private void BuildNormalizedRect()
        {
            double w = AdornedElement.DesiredSize.Width / zoom;
            double h = AdornedElement.DesiredSize.Height / zoom;
            bool bNoResize = Math.Abs(w - _cropViewModel.FullResolution.Width) < 0.001 && Math.Abs(h - _cropViewModel.FullResolution.Height) < 0.001;

            double x = _cropViewModel.Left;
            double y = _cropViewModel.Top;
            double ww = _cropViewModel.Width;
            double hh = _cropViewModel.Height;

            if (!bNoResize)
            {
                x += ((_cropViewModel.FullResolution.Width - w) / 2);
                y += ((_cropViewModel.FullResolution.Height - h) / 2);
            }

            _cropViewModel.NormalizedCrop = new Rect(
                    new System.Windows.Point(x / _cropViewModel.FullResolution.Width, y / _cropViewModel.FullResolution.Height),
                    new System.Windows.Size(ww / _cropViewModel.FullResolution.Width, hh / _cropViewModel.FullResolution.Height));
        }

        /// <summary>
        /// Rebuilds the rubber-band rectangle from startDrag and the mouse position (in element
        /// pixels), then pushes it to the view model.
        /// </summary>
        private void UpdateDrawingRect(Point currentPoint)
        {
            currentPoint.X /= zoom;
            currentPoint.Y /= zoom;

            _reactChanges = false;

            // Shift or square mode makes the drag square. Here w holds the vertical distance and h
            // the horizontal one.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0 || (_cropViewModel != null && _cropViewModel.IsSquareSize))
            {
                double w = Math.Abs(startDrag.Y - currentPoint.Y);
                double h = Math.Abs(startDrag.X - currentPoint.X);

                // The point is pushed away from the start along the shorter axis until both
                // distances match. Start (0, 0) and mouse (10, 4) give h = 10 and w = 4, so Y
                // moves by 6 to (10, 10); mouse (10, -4) moves by -6 to (10, -10).
                if (h > w)
                {
                    if (currentPoint.Y > startDrag.Y)
                    {
                        currentPoint.Offset(0, h - w);
                    }
                    else
                    {
                        currentPoint.Offset(0, w - h);
                    }
                }
                else
                {
                    if (currentPoint.X > startDrag.X)
                    {
                        currentPoint.Offset(w - h, 0);
                    }
                    else
                    {
                        currentPoint.Offset(h - w, 0);
                    }
                }
            }

            // With Alt the rectangle is centred on the element centre, moved by
            // GridDrawer.CenterOffset scaled to FullResolution, and the mouse sets its half-width
            // and half-height, so the opposite side mirrors the pointer.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                Point center = new Point(
                    (_cropViewModel == null ? 0 : GridDrawer.CenterOffset.X * _cropViewModel.FullResolution.Width) + AdornedElement.DesiredSize.Width / zoom / 2,
                    (_cropViewModel == null ? 0 : GridDrawer.CenterOffset.Y * _cropViewModel.FullResolution.Height) + AdornedElement.DesiredSize.Height / zoom / 2);
                double w = Math.Abs(center.X - currentPoint.X);
                double h = Math.Abs(center.Y - currentPoint.Y);

                // Alt plus Shift uses the larger half-extent for both axes, which keeps the
                // centred rectangle square.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    w = Math.Max(w, h);
                    h = w;
                }

                rectPossibleCrop = new Rect(
                    new Point(center.X - w, center.Y - h),
                    new Point(center.X + w, center.Y + h));
            }
            else
            {
                // Rect built from two points covers both whatever the drag direction, so dragging
                // up or to the left still gives a positive size.
                rectPossibleCrop = new Rect(startDrag, currentPoint);
            }

            _cropRectangles[_currentCropRect] = rectPossibleCrop;

            if (_cropViewModel != null)
            {
                _cropViewModel.Left = (int)(_cropRectangles[_currentCropRect].Left + 0.5);
                _cropViewModel.Top = (int)(_cropRectangles[_currentCropRect].Top + 0.5);
                _cropViewModel.Width = (int)(_cropRectangles[_currentCropRect].Width + 0.5);
                _cropViewModel.Height = (int)(_cropRectangles[_currentCropRect].Height + 0.5);
                // The first move of a drag marks the crop as defined in the view model.
                _cropViewModel.IsCropDefined = true;
                BuildNormalizedRect();
            }

            _reactChanges = true;

            this.InvalidateVisual();
        }

        // Handler for drag operation.
        private void AdornerMouseMove(object sender, MouseEventArgs e)
        {
            // In edit mode moves over the adorner are left to the thumbs.
            if (bCropRectangleSet)
            {
                return;
            }

            if (this.IsMouseCaptured)
            {
                Keyboard.Focus(this);

                var currentPoint = e.GetPosition(this);
                UpdateDrawingRect(currentPoint);

                e.Handled = true;
            }
        }

        /// <summary>
        /// Creates a corner thumb only if the slot is empty and adds it to the visual children so
        /// that it is drawn and hit-tested.
        /// </summary>
        private void BuildAdornerCorner(ref CropThumb cornerThumb, Cursor customizedCursor)
        {
            if (cornerThumb != null)
            {
                return;
            }

            cornerThumb = new CropThumb(10);

            // Set some arbitrary visual characteristics.
            cornerThumb.Cursor = customizedCursor;
            cornerThumb.Opacity = 0.4;
            visualChildren.Add(cornerThumb);
        }

        private void BuildSideAdorner(ref Thumb sideThumb, Cursor customizedCursor)
        {
            if (sideThumb != null)
            {
                return;
            }

            // Side and move thumbs have opacity 0: they draw nothing but still take the mouse and
            // show their cursor.
            sideThumb = new Thumb
            {
                Cursor = customizedCursor,
                Opacity = 0.0,
            };

            visualChildren.Add(sideThumb);
        }

        /// <summary>
        /// Repositions the thumbs on every layout pass, so they follow the rectangle after size or
        /// zoom changes.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            SetThumbsPos();
            return finalSize;
        }

        /// <summary>
        /// Arranges the nine thumbs of one rectangle in element pixels. Side thumbs are 10-pixel
        /// strips that start one pixel outside an edge and run inward; corners are centred on the
        /// corner points.
        /// </summary>
        private void SetThumbPos(int ind, Rect rect)
        {
            Rect r = new Rect(rect.X * zoom, rect.Y * zoom, rect.Width * zoom, rect.Height * zoom);

            all[ind].Arrange(r);
            left[ind].Arrange(new Rect(r.Left - 1, r.Top, 10, r.Height));
            right[ind].Arrange(new Rect(r.Right - 1, r.Top, 10, r.Height));
            top[ind].Arrange(new Rect(r.Left, r.Top - 1, r.Width, 10));
            bottom[ind].Arrange(new Rect(r.Left, r.Bottom - 1, r.Width, 10));

            topLeft[ind].SetPos(r.TopLeft);
            topRight[ind].SetPos(r.TopRight);
            bottomLeft[ind].SetPos(r.BottomLeft);
            bottomRight[ind].SetPos(r.BottomRight);
        }

        private void SetThumbsPos()
        {
            // Outside edit mode the thumbs are hidden, so they are not rearranged.
            if (!bCropRectangleSet)
            {
                return;
            }

            SetThumbPos(0, _cropRectangles[0]);
        }

        // Override the VisualChildrenCount and GetVisualChild properties to interface with 
        // the adorner's visual collection.
        protected override int VisualChildrenCount => visualChildren.Count;

        protected override Visual GetVisualChild(int index)
        {
            return visualChildren[index];
        }

        /// <summary>
        /// While dragging, draws a dashed white outline. In edit mode it adds a centre cross of two
        /// 16×3 dark bars under thin light lines. It draws nothing when the mouse is not captured
        /// and no crop is set.
        /// </summary>
        private void DrawRect(Rect rect, DrawingContext drawingContext)
        {
            Rect r = GetZoomedRect(rect);

            if (!bCropRectangleSet && IsMouseCaptured)
            {
                var pen = new Pen(Brushes.White, 1);
                pen.DashStyle = DashStyles.Dash;
                drawingContext.DrawRectangle(null, pen, r);
            }
            else if (bCropRectangleSet)
            {
                var pen = new Pen(new SolidColorBrush(Colors.White), 1);
                pen.DashStyle = DashStyles.Dash;
                drawingContext.DrawRectangle(
                    null,
                    pen,
                    r);

                var c = new Point((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2);
                double s = 16;
                double t = 3;
                drawingContext.DrawRectangle(
                    _crossBrush,
                    null,
                    new System.Windows.Rect(c.X - s / 2, c.Y - t / 2, s, t));
                drawingContext.DrawRectangle(
                    _crossBrush,
                    null,
                    new System.Windows.Rect(c.X - t / 2, c.Y - s / 2, t, s));

                drawingContext.DrawLine(
                    _crossPen,
                    new Point(c.X + 0.5 - s / 2, c.Y),
                    new Point(c.X + 0.5 + s / 2, c.Y));

                drawingContext.DrawLine(
                    _crossPen,
                    new Point(c.X, c.Y + 0.5 - s / 2),
                    new Point(c.X, c.Y + 0.5 + s / 2));
            }
        }

        private Rect GetZoomedRect(Rect rect)
        {
            return new Rect(rect.X * zoom, rect.Y * zoom, rect.Width * zoom, rect.Height * zoom);
        }

        /// <summary>
        /// Builds a closed rectangular path for the crop clipped to the element area; it is the
        /// hole cut out in DrawDarkArea.
        /// </summary>
        private PathGeometry CreatePathFromRect(Rect rectExterior, Rect r)
        {
            Rect rr = Rect.Intersect(rectExterior, r);

            PathGeometry g = new PathGeometry();
            PathFigure f = new PathFigure();
            f.StartPoint = rr.TopLeft;
            f.Segments.Add(new LineSegment(rr.TopRight, false));
            f.Segments.Add(new LineSegment(rr.BottomRight, false));
            f.Segments.Add(new LineSegment(rr.BottomLeft, false));
            f.Segments.Add(new LineSegment(rr.TopLeft, false));

            g.Figures.Add(f);

            return g;
        }

        /// <summary>
        /// Fills the element area minus the crop rectangle with 40% black, so only the cropped
        /// region stays at full brightness.
        /// </summary>
        private void DrawDarkArea(DrawingContext drawingContext)
        {
            var brush = new SolidColorBrush(Colors.Black);
            brush.Opacity = 0.4;

            PathGeometry g = new PathGeometry();
            PathFigure figure = new PathFigure();
            Rect rectExterior = new Rect(0, 0, AdornedElement.RenderSize.Width, AdornedElement.RenderSize.Height);
            figure.StartPoint = rectExterior.TopLeft;
            figure.Segments.Add(new LineSegment(rectExterior.TopRight, false));
            figure.Segments.Add(new LineSegment(rectExterior.BottomRight, false));
            figure.Segments.Add(new LineSegment(rectExterior.BottomLeft, false));
            figure.Segments.Add(new LineSegment(rectExterior.TopLeft, false));

            g.Figures.Add(figure);

            CombinedGeometry g2 = new CombinedGeometry(
                GeometryCombineMode.Exclude,
                g,
                CreatePathFromRect(rectExterior, GetZoomedRect(_cropRectangles[0])));

            drawingContext.DrawGeometry(brush, null, g2);
        }

        VisualCollection visualChildren;
        bool bCropRectangleSet;
        Rect rectPossibleCrop;
        Point startDrag;
        GridDrawer _gridDrawer;
        int _currentCropRect = 0;
        private const int RECTANGLES_COUNT = 1;
        private const int MONO_RECT = 0;

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The adorned element's size, in zoomed pixels, sets the grid area and the hit-test
            // fill.
            double renderSizeWidth = AdornedElement.DesiredSize.Width;
            double renderSizeHeight = AdornedElement.DesiredSize.Height;

            // The grid's centre offset is scaled from a fraction of FullResolution to element
            // pixels; without a view model it is (0, 0).
            _gridDrawer.Render(
                drawingContext,
                renderSizeWidth,
                renderSizeHeight,
                _cropViewModel == null ? new System.Windows.Point() : new System.Windows.Point(GridDrawer.CenterOffset.X * _cropViewModel.FullResolution.Width * zoom, GridDrawer.CenterOffset.Y * _cropViewModel.FullResolution.Height * zoom));

            if (!bCropRectangleSet)
            {
                // A Transparent fill, unlike no fill, is hit-testable, so the whole element area
                // gets the mouse presses that start a drag.
                var brush = System.Windows.Media.Brushes.Transparent;
                Rect rectExterior = new Rect(0, 0, renderSizeWidth, renderSizeHeight);
                drawingContext.DrawRectangle(brush, null, rectExterior);
            }
            else
            {
                DrawDarkArea(drawingContext);
            }

            DrawRect(_cropRectangles[MONO_RECT], drawingContext);
        }

        /// <summary>
        /// One-way converter that rounds a double for display; Math.Round with no mode rounds
        /// halves to even, so 2.5 shows as 2.
        /// </summary>
        public class DoubleFormatConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
            {
                return Math.Round((double)value);
            }

            public object ConvertBack(object value, Type targetType, object parameter,
                                      System.Globalization.CultureInfo culture)
            {
                return null;
            }
        }
    }
}

/*
 * Draws a background grid centred in a width-by-height area: faint lines every 40 units, stronger
 * lines every 200, and a central cross with a gap around the centre. A static colour setting picks
 * one of two pen sets. Render draws an optional dashed crop rectangle, then clips to the area and
 * shifts everything by centerOffset. DrawCells then lays the lines outward from the centre, out to
 * five times the area size in each direction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using static System.Math;

namespace UIElements.Tools
{
    public class GridDrawer
    {
        /// <summary>
        /// Static, so it is shared by all instances, and each new GridDrawer resets it to White.
        /// </summary>
        public static GridColor CurGridColor { get; set; }
        public static Point CenterOffset { get; set; }
        public double Zoom { get; set; }

        private const int SmallCellStep = 40;
        private const int LargeCellStep = 200;

        private Pen _largeCellBlackPen;
        private Pen _largeCellWhitePen;
        private Pen _crossBlackPen;
        private Pen _crossWhitePen;
        private Pen _smallCellWhitePen;
        private Pen _smallCellBlackPen;
        private Pen _cropRectBlackPen;
        private Pen _cropRectWhitePen;

        public enum GridColor
        {
            Transparent,
            Black,
            White
        }

        public GridDrawer()
        {
            Zoom = 1;
            _crossWhitePen = new Pen(Brushes.White, 1);
            // Alpha 50 for large cells versus 20 for small cells makes the major lines stand out
            // over the minor ones.
            _largeCellWhitePen = new Pen(new SolidColorBrush(new Color { A = 50, R = 255, G = 255, B = 255 }), 1);
            _smallCellWhitePen = new Pen(new SolidColorBrush(new Color { A = 20, R = 255, G = 255, B = 255 }), 1);

            _crossBlackPen = new Pen(Brushes.Black, 1);
            _largeCellBlackPen = new Pen(new SolidColorBrush(new Color { A = 50, R = 0, G = 0, B = 0 }), 1);
            _smallCellBlackPen = new Pen(new SolidColorBrush(new Color { A = 20, R = 0, G = 0, B = 0 }), 1);

            _cropRectBlackPen = new Pen(Brushes.Black, 1);
            _cropRectWhitePen = new Pen(Brushes.White, 1);
            _cropRectBlackPen.DashStyle = DashStyles.Dash;
            _cropRectWhitePen.DashStyle = DashStyles.Dash;

            _crossWhitePen.Freeze();
            _largeCellWhitePen.Freeze();
            _smallCellWhitePen.Freeze();
            _crossBlackPen.Freeze();
            _largeCellBlackPen.Freeze();
            _smallCellBlackPen.Freeze();

            CurGridColor = GridColor.White;
        }

        /// <summary>
        /// Vertical lines go at w/2±dX and horizontal lines at h/2±dY, stepping by dCellSize while
        /// the offset stays below 5w or 5h. Each line spans -5 to 5 times the other dimension.
        /// Example: w=400 and step 200 give x=400 and 0, then 600 and -200, and so on until dX
        /// reaches 2000.
        /// </summary>
        private void DrawCells(DrawingContext drawingContext, double dCellSize, Pen pen, double w, double h)
        {

            double dX, dY;
            dX = dY = dCellSize;
            // A tolerant comparison spots the small step. Its offsets start at 0 so the centre
            // lines are drawn, while other steps start one cell out.
            if (Abs(dCellSize - SmallCellStep) < 0.00001)
            {
                dX = dY = 0;
            }

            while (dX < 5 * w)
            {

                drawingContext.DrawLine(pen,
                    new Point(w / 2 + dX, -5 * h),
                    new Point(w / 2 + dX, 5 * h));

                drawingContext.DrawLine(pen,
                    new Point(w / 2 - dX, -5 * h),
                    new Point(w / 2 - dX, 5 * h));
                dX += dCellSize;
            }

            for (; dY < 5 * h; dY += dCellSize)
            {

                drawingContext.DrawLine(pen,
                    new Point(-5 * w, h / 2 + dY),
                    new Point(5 * w, h / 2 + dY));

                drawingContext.DrawLine(pen,
                    new Point(-5 * w, h / 2 - dY),
                    new Point(5 * w, h / 2 - dY));
            }

        }

        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public void Render(DrawingContext drawingContext, double width, double height, Point centerOffset, Rect? cropRect = null)
        {
            // Transparent produces no output at all.
            if (CurGridColor == GridColor.Transparent)
                return;

            Pen curSmallPen, curLargePen, curCrossPen, curCropRectPen;
            if (CurGridColor == GridColor.Black)
            {
                curSmallPen = _smallCellBlackPen;
                curLargePen = _largeCellBlackPen;
                curCrossPen = _crossBlackPen;
                curCropRectPen = _cropRectBlackPen;
            }
            else
            {
                curSmallPen = _smallCellWhitePen;
                curLargePen = _largeCellWhitePen;
                curCrossPen = _crossWhitePen;
                curCropRectPen = _cropRectWhitePen;
            }

            double h = height;
            double w = width;

            // Drawn before the clip and translation are pushed, so the crop rectangle uses
            // unshifted coordinates and is not clipped to the area.
            if (cropRect != null) drawingContext.DrawRectangle(null, curCropRectPen, cropRect.Value);

            // The clip is pushed before the translation, so it stays on the visible area while the
            // grid shifts by centerOffset.
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
            drawingContext.PushTransform(new TranslateTransform(centerOffset.X, centerOffset.Y));
            DrawCells(drawingContext, SmallCellStep, curSmallPen, w, h);
            DrawCells(drawingContext, LargeCellStep, curLargePen, w, h);

            // The long cross arms stop 80 units from the centre, leaving a gap around it.
            drawingContext.DrawLine(curCrossPen, new Point(w / 2, -5 * h), new Point(w / 2, h / 2 - SmallCellStep * 2));
            drawingContext.DrawLine(curCrossPen, new Point(w / 2, h / 2 + SmallCellStep * 2), new Point(w / 2, 5 * h));
            drawingContext.DrawLine(curCrossPen, new Point(-5 * w, h / 2), new Point(w / 2 - SmallCellStep * 2, h / 2));
            drawingContext.DrawLine(curCrossPen, new Point(w / 2 + SmallCellStep * 2, h / 2), new Point(5 * w, h / 2));

            // A short plus of radius 40 marks the centre inside that gap.
            drawingContext.DrawLine(curCrossPen, new Point(w / 2, h / 2 - SmallCellStep), new Point(w / 2, h / 2 + SmallCellStep));
            drawingContext.DrawLine(curCrossPen, new Point(w / 2 - SmallCellStep, h / 2), new Point(w / 2 + SmallCellStep, h / 2));
            // Pops the translation and then the clip, in reverse of the push order.
            drawingContext.Pop();
            drawingContext.Pop();
        }
    }
}

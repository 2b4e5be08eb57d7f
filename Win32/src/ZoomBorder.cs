/*
 * A Border that pans its child with a left-button drag (capturing the mouse on the child) and
 * zooms it about the cursor with the wheel. The child gets a TransformGroup of a ScaleTransform and
 * a TranslateTransform; the static getters find a transform of one kind in any element's
 * TransformGroup. UnitSize is the child's current scale, and ZoomChanged reports each new one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Win32
{
    public class ZoomBorder : Border
    {
        /// <summary>
        /// One wheel notch multiplies the scale by 1.2 or divides it by 1.2, for example 1 to 1.2
        /// to 1.44. The result is clamped to the range 0.05 to 20, so 19 times 1.2, which is 22.8,
        /// becomes 20.
        /// </summary>
        private const double sZoomStep = 1.2;
        private const double sMinZoom = 0.05;
        private const double sMaxZoom = 20;
        private UIElement mChild;
        private Point mPanStart;
        private Point mPanOrigin;

        public event Action<double> ZoomChanged = (scale) => { };

        /// <summary>
        /// Reads ScaleX only, which holds because the wheel handler always sets both axes to the
        /// same value.
        /// </summary>
        public double UnitSize { get { return mChild == null ? 1 : GetChildScale().ScaleX; } }

        public override UIElement Child
        {
            get { return base.Child; }
            set
            {
                // Transforms and handlers are set up only when a new, non-null child is given;
                // setting null leaves mChild as it was.
                if (value != null && value != mChild)
                {
                    Initialize(value);
                }
                base.Child = value;
            }
        }

        /// <summary>
        /// These helpers throw if the element's RenderTransform is not a TransformGroup, or if the
        /// group has no transform of the asked kind.
        /// </summary>
        public static TranslateTransform GetTranslateTransform(UIElement element)
        {
            return ((TransformGroup)element.RenderTransform).Children.OfType<TranslateTransform>().First();
        }

        public static ScaleTransform GetScaleTransform(UIElement element)
        {
            return ((TransformGroup)element.RenderTransform).Children.OfType<ScaleTransform>().First();
        }

        /// <summary>
        /// Initialize adds no RotateTransform, so this call fails on a child set up here.
        /// </summary>
        public static RotateTransform GetRotateTransform(UIElement element)
        {
            return ((TransformGroup)element.RenderTransform).Children.OfType<RotateTransform>().First();
        }

        /// <summary>
        /// Both child getters need a child to have been set through Child.
        /// </summary>
        public TranslateTransform GetChildTransform()
        {
            return GetTranslateTransform(mChild);
        }

        public ScaleTransform GetChildScale()
        {
            return GetScaleTransform(mChild);
        }

        /// <summary>
        /// Pans so that the given point, in this border's coordinates, comes to its centre.
        /// </summary>
        public void child_MoveTo(Point point, bool animate)
        {
            // Moves the content by the gap between the border's centre and the point. With an 800
            // by 600 border and the point (500, 200), X changes by -100 and Y by +100.
            TranslateTransform translate = GetChildTransform();
            translate.X += ActualWidth / 2 - point.X;
            translate.Y += ActualHeight / 2 - point.Y;
        }

        private void Initialize(UIElement element)
        {
            mChild = element;
            TransformGroup group = new TransformGroup();
            group.Children.Add(new ScaleTransform());
            group.Children.Add(new TranslateTransform());
            mChild.RenderTransform = group;
            // The origin is the child's top-left and the scale comes before the translation. A
            // child point p therefore shows at p times scale plus translate, which the wheel and
            // pan maths rely on.
            mChild.RenderTransformOrigin = new Point(0, 0);
            MouseWheel += OnMouseWheel;
            mChild.MouseLeftButtonDown += OnLeftButtonDown;
            // Releasing capture ends the pan, because OnMouseMove only pans while the child holds
            // the capture.
            mChild.MouseLeftButtonUp += (sender, e) => mChild.ReleaseMouseCapture();
            mChild.MouseMove += OnMouseMove;
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScaleTransform scale = GetChildScale();
            TranslateTransform translate = GetChildTransform();
            // A Delta of zero counts as zooming out.
            double zoom = e.Delta > 0 ? sZoomStep : 1 / sZoomStep;
            double newScale = Math.Max(sMinZoom, Math.Min(sMaxZoom, scale.ScaleX * zoom));
            Point cursor = e.GetPosition(mChild);
            // Finds where the cursor sits now in border space, then picks the translation that
            // keeps it there after the new scale. For example, with scale 1, no translation and
            // the cursor at (100, 50), the new scale 1.2 gives a translation of (-20, -10), and
            // 100 × 1.2 − 20 is still 100.
            double absoluteX = cursor.X * scale.ScaleX + translate.X;
            double absoluteY = cursor.Y * scale.ScaleY + translate.Y;
            scale.ScaleX = scale.ScaleY = newScale;
            translate.X = absoluteX - cursor.X * newScale;
            translate.Y = absoluteY - cursor.Y * newScale;
            // Raised on every wheel step, even when the clamp leaves the scale unchanged.
            ZoomChanged(newScale);
        }

        private void OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TranslateTransform translate = GetChildTransform();
            // The start point is taken in border coordinates because the child's own coordinates
            // shift as it pans.
            mPanStart = e.GetPosition(this);
            mPanOrigin = new Point(translate.X, translate.Y);
            mChild.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (mChild.IsMouseCaptured)
            {
                TranslateTransform translate = GetChildTransform();
                // The offset is start minus current, so the translation moves by current minus
                // start, following the pointer.
                Vector moved = mPanStart - e.GetPosition(this);
                translate.X = mPanOrigin.X - moved.X;
                translate.Y = mPanOrigin.Y - moved.Y;
            }
        }
    }
}

/*
 * Samples screen pixels under the cursor while a WPF element holds mouse capture, turns each pixel
 * into six channel values and reports them through events. StartPicking captures the mouse, swaps
 * the cursor, takes a screen device context and attaches handlers. Every mouse move reads the
 * pixel, updates the min, max and running sums, and raises ColorChanged. Releasing the left button
 * raises ColorPicked with the averages. A right-button release, loss of capture or CancelPicking
 * raises Cancel. Each of these paths first calls StopPicking, which detaches the handlers and
 * restores state.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace Draverix.Graide.ColorCurves.Gui
{
    /// <summary>
    ///   Class abstracting the color picker UI component used in
    ///   <see cref="ColorCurvesDialog"/>.
    /// </summary>
    internal class ColorPicker
    {
        private FrameworkElement parentElement;
        private IColorCurvesEffect curvesEffect;

        /// <summary>
        /// Device context for the whole screen, taken in StartPicking and released in StopPicking;
        /// it is valid only between those two calls.
        /// </summary>
        private IntPtr screenDC;

        /// <summary>
        ///   Gets or sets the color picker's cursor.
        /// </summary>
        /// <value>The cursor resource.</value>
        public Cursor PickCursor { get; set; } = Cursors.Cross;

        /// <summary>
        /// Six slots each: 0 to 2 hold red, green and blue scaled to 0..1, and 3 to 5 hold the
        /// values from the effect's Transform. Min, max and sum cover the samples gathered since
        /// the last reset.
        /// </summary>
        private float[] minColorValues = new float[6];
        private float[] maxColorValues = new float[6];
        private float[] sumColorValues = new float[6];
        private Cursor previousCursor;
        /// <summary>
        /// Number of pixels folded into the sums; 0 means no move has been seen since StartPicking.
        /// </summary>
        private int samples;

        public event EventHandler<ColorPickEventArgs> ColorChanged;
        public event EventHandler<ColorPickEventArgs> ColorPicked;
        public event EventHandler Cancel;

        /// <summary>
        ///   Creates a new instance of the <see cref="ColorPicker"/> class.
        /// </summary>
        /// <param name="curvesEffect">The effect used to transform picked colors.</param>
        public ColorPicker(IColorCurvesEffect curvesEffect)
        {
            this.curvesEffect = curvesEffect;
        }

        private void ParentElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the press handled so that later handlers on the route don't act on it while
            // picking.
            e.Handled = true;
        }

        private void ParentElement_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            float[] averageColorValues = new float[6];

            // No move was seen since picking started, so every reported value is zero instead of a
            // division by zero.
            if (samples == 0)
            {
                for (int i = 0; i < 6; i++)
                {
                    minColorValues[i] = 0f;
                    maxColorValues[i] = 0f;
                    averageColorValues[i] = 0f;
                }
            }
            else
            {
                for (int i = 0; i < 6; i++)
                {
                    averageColorValues[i] = sumColorValues[i] / samples;
                }
            }

            // Picking stops before ColorPicked is raised, so subscribers find the element's cursor
            // and capture already restored.
            StopPicking();

            ColorPicked?.Invoke(this,
                new ColorPickEventArgs(averageColorValues, minColorValues, maxColorValues));

            e.Handled = true;
        }

        private void ParentElement_LostMouseCapture(object sender, MouseEventArgs e)
        {
            StopPicking();
            Cancel?.Invoke(this, EventArgs.Empty);
        }

        private void ParentElement_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            StopPicking();
            Cancel?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        private void ParentElement_MouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = Graide.Gui.Win32.GetCursorPos();

            // Cursor coordinates are rounded to the nearest pixel; for example, 10.6 becomes 11.
            uint pixel = SafeNativeMethods.GetPixel(screenDC,
                (int)(mousePos.X + 0.5), (int)(mousePos.Y + 0.5));
            // The low byte is red, the next is green and the third is blue, so 0x00336699 gives R
            // 153, G 102, B 51.
            Color pixelColor = Color.FromRgb((byte)(pixel & 255), (byte)((pixel >> 8) & 255),
                (byte)((pixel >> 16) & 255));
            float[] colorValues = new float[6];
            TransformColor(pixelColor, colorValues);

            // Without the left button held, each move restarts the sample set with this one pixel,
            // so the reading follows the cursor; with the button held, pixels accumulate.
            if (samples == 0 || !e.LeftButton.HasFlag(MouseButtonState.Pressed))
            {
                samples = 1; // Force samples to 1 if left mouse button is not pressed
                for (int i = 0; i < 6; i++)
                {
                    minColorValues[i] = colorValues[i];
                    maxColorValues[i] = colorValues[i];
                    sumColorValues[i] = colorValues[i];
                }
            }
            else
            {
                samples++;

                for (int i = 0; i < 6; i++)
                {
                    minColorValues[i] = Math.Min(minColorValues[i], colorValues[i]);
                    maxColorValues[i] = Math.Max(maxColorValues[i], colorValues[i]);
                    sumColorValues[i] += colorValues[i];
                    // colorValues becomes the running average. For example, red 0.2 and then 0.6
                    // gives a sum of 0.8 over 2 samples, so the average is 0.4, with min 0.2 and
                    // max 0.6.
                    colorValues[i] = sumColorValues[i] / samples;
                }
            }

            ColorChanged?.Invoke(this,
                new ColorPickEventArgs(colorValues, minColorValues, maxColorValues));
        }

        private void TransformColor(Color color, float[] values)
        {
            values[0] = color.R / 255f;
            values[1] = color.G / 255f;
            values[2] = color.B / 255f;

            curvesEffect.Transform(color.R, color.G, color.B,
                out float hue, out float saturation, out float luma);

            // Slots 3-5 follow Axis: luma, hue, saturation, as in MultiColor.
            values[3] = luma;
            values[4] = hue;
            values[5] = saturation;
        }

        private void StopPicking()
        {
            // Returns when not picking, so calls from several handlers after the first do nothing.
            if (parentElement == null)
                return;

            // Handlers are detached before capture is released, so the LostMouseCapture raised by
            // the release doesn't run that handler and raise an extra Cancel.
            parentElement.MouseMove -= ParentElement_MouseMove;
            parentElement.MouseLeftButtonDown -= ParentElement_MouseLeftButtonDown;
            parentElement.MouseLeftButtonUp -= ParentElement_MouseLeftButtonUp;
            parentElement.MouseRightButtonUp -= ParentElement_MouseRightButtonUp;
            parentElement.LostMouseCapture -= ParentElement_LostMouseCapture;

            parentElement.ReleaseMouseCapture();
            parentElement.Cursor = previousCursor;
            parentElement = null;

            // Pairs with GetDC(IntPtr.Zero) in StartPicking.
            SafeNativeMethods.ReleaseDC(IntPtr.Zero, screenDC);
        }

        /// <summary>
        ///   Stops any color picking operation and raises the <see cref="Cancel"/> event.
        /// </summary>
        public void CancelPicking()
        {
            StopPicking();
            Cancel?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///   Starts the color picking operation.
        /// </summary>
        /// <param name="parentElement">
        ///   The parent <see cref="FrameworkElement"/> in which to capture the mouse
        ///   and look for mouse events.
        /// </param>
        /// <returns>
        ///   A boolean value indicating whether the color picking operation could be
        ///   initiated.
        /// </returns>
        public bool StartPicking(FrameworkElement parentElement)
        {
            if (parentElement == null)
                return false;
            // If capture fails, nothing is attached or changed, so the caller just gets false.
            if (!parentElement.CaptureMouse())
                return false;

            parentElement.MouseMove += ParentElement_MouseMove;
            parentElement.MouseLeftButtonDown += ParentElement_MouseLeftButtonDown;
            parentElement.MouseLeftButtonUp += ParentElement_MouseLeftButtonUp;
            parentElement.MouseRightButtonUp += ParentElement_MouseRightButtonUp;
            parentElement.LostMouseCapture += ParentElement_LostMouseCapture;

            this.parentElement = parentElement;
            previousCursor = parentElement.Cursor;
            parentElement.Cursor = PickCursor;

            // Resets the count so that the first move seeds min, max and sum from its own pixel.
            samples = 0;
            screenDC = SafeNativeMethods.GetDC(IntPtr.Zero);

            return true;
        }
    }
}

/*
 * Draws the static backdrop behind a color-curve editor: a tinted or shader-generated fill, a
 * ten-step grid, brighter centre axes, and arrowed input and output axes with short localized
 * labels. OnRender picks colors from the assigned curve's input axis, then paints fill, grid,
 * centre axes, outer axes and labels in that order, so later strokes land on top. A hue input gets
 * its fill from one of three pixel-shader effects, chosen by the output axis. Redraws happen when
 * Curve is assigned, when Padding changes, and when a "Language" change arrives from
 * Strings.BindingSource, so labels are re-read.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Draverix.Graide.ColorCurves.Gui.Curves;
using Draverix.Graide.Gui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Draverix.Graide.ColorCurves.Gui
{
    class CurveBackground : FrameworkElement, IWeakEventListener
    {
        /// <summary>
        /// Reuses Control.PaddingProperty with a default of 8 on every side; AffectsRender makes
        /// any change re-run OnRender.
        /// </summary>
        public static readonly DependencyProperty PaddingProperty = Control.PaddingProperty.AddOwner(typeof(CurveBackground), new FrameworkPropertyMetadata(new Thickness(8), FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// May be null, in which case OnRender draws the neutral grey backdrop in absolute layout
        /// and skips both axis labels.
        /// </summary>
        private Curve curve;
        private DrawingVisual grid = new DrawingVisual();
        /// <summary>
        /// Length of each arrow head in device-independent units, also used to offset the axis
        /// labels away from the arrows.
        /// </summary>
        private const double arrowSize = 6;
        private PathGeometry arrowHead;

        public CurveBackground()
        {
            SnapsToDevicePixels = true;
            // Weak subscription: the string source holds no strong reference to this element, and
            // each notification reaches ReceiveWeakEvent, which just schedules a redraw.
            PropertyChangedEventManager.AddListener(Strings.BindingSource, this, "Language");
        }

        private PathGeometry GetArrowHead()
        {
            if (arrowHead == null)
            {
                // Open V pointing up, with its tip at the origin and arms at (-3, 6) and (3, 6);
                // callers translate, flip or rotate it to the end of an axis.
                arrowHead = new PathGeometry(new[] { 
                    new PathFigure(new Point(-3, arrowSize), new PathSegment[] { 
                        new LineSegment(new Point(0, 0), true),
                        new LineSegment(new Point(3, arrowSize), true),
                    }, false)
                });
                // Frozen, so the single cached geometry can be reused across every render.
                arrowHead.Freeze();
            }
            return arrowHead;
        }

        /// <summary>
        /// Returns the value of the first plain Setter whose property name matches, or null; event
        /// setters, BasedOn styles and triggers are not searched.
        /// </summary>
        private object GetStyleValue(Style style, string propertyName)
        {
            foreach (SetterBase setter in style.Setters)
            {
                Setter s = setter as Setter;
                if (s != null && s.Property.Name == propertyName)
                    return s.Value;
            }

            return null;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            double lineThickness = 1;
            double halfLineThickness = lineThickness * 0.5;

            // Plot area after padding, minus one line thickness so the last grid line still fits;
            // clamped at zero. Example: width 200 with 8 padding on each side gives 200 - 16 - 1 =
            // 183.
            double width = Math.Max(0, RenderSize.Width - Padding.Left - Padding.Right - lineThickness);
            double height = Math.Max(0, RenderSize.Height - Padding.Top - Padding.Bottom - lineThickness);

            bool isRelative = false;
            // With no curve the layout is treated as absolute.
            if (curve != null) isRelative = curve.IsRelative;

            // Determine colors

            double gradientAngle = isRelative ? 90.0 : 135.0;
            Brush background = null;
            SolidColorBrush gridBrush = null;

            // A null curve, luma and saturation inputs all share the grey scheme; the red, green
            // and blue branches use darker and lighter tints of their own hue.
            if (curve == null || curve.InputAxis == Axis.Luma || curve.InputAxis == Axis.Saturation)
            {
                background = new LinearGradientBrush(Color.FromArgb(255, 48, 48, 48), Color.FromArgb(255, 32, 32, 32), gradientAngle);
                gridBrush = new SolidColorBrush(Color.FromArgb(255, 64, 64, 64));
            }
            else if (curve.InputAxis == Axis.Red)
            {
                background = new LinearGradientBrush(Color.FromArgb(255, 79, 40, 40), Color.FromArgb(255, 53, 26, 26), gradientAngle);
                gridBrush = new SolidColorBrush(Color.FromArgb(255, 106, 53, 53));
            }
            else if (curve.InputAxis == Axis.Green)
            {
                background = new LinearGradientBrush(Color.FromArgb(255, 28, 56, 28), Color.FromArgb(255, 19, 37, 19), gradientAngle);
                gridBrush = new SolidColorBrush(Color.FromArgb(255, 37, 75, 37));
            }
            else if (curve.InputAxis == Axis.Blue)
            {
                background = new LinearGradientBrush(Color.FromArgb(255, 32, 32, 64), Color.FromArgb(255, 16, 16, 48), gradientAngle);
                gridBrush = new SolidColorBrush(Color.FromArgb(255, 48, 48, 80));
            }
            else if (curve.InputAxis == Axis.Hue)
            {
                // For a hue input the fill comes from a transparent rectangle sized to the plot
                // area carrying a pixel shader, wrapped in a VisualBrush; any output other than
                // hue or saturation uses the luminosity shader.
                Rectangle rect = new Rectangle();

                rect.Width = width;
                rect.Height = height;
                rect.Fill = new SolidColorBrush(Colors.Transparent);


                if (curve.OutputAxis == Axis.Hue)
                    rect.Effect = new HueByHueEffect();
                else if (curve.OutputAxis == Axis.Saturation)
                    rect.Effect = new HueBySatEffect();
                else
                    rect.Effect = new HueByLumEffect();

                background = new VisualBrush(rect);
                // The translucent black grid only darkens whatever colors the shader produces.
                gridBrush = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
            }

            // Draw background

            drawingContext.DrawRectangle(
                background, null,
                new Rect(Padding.Left, Padding.Top, width, height)
            );

            // Draw grid including in and out axes in the middle

            Pen gridPen = new Pen(gridBrush, lineThickness);
            gridPen.StartLineCap = PenLineCap.Flat;
            gridPen.EndLineCap = PenLineCap.Flat;
            double pos;

            // Eleven steps: vertical lines for i = 1..10 and horizontal lines for i = 0..10,
            // skipping i = 5 because the brighter centre axes are drawn there; the left edge (i =
            // 0) is left to the vertical axis.
            for (int i = 0; i <= 10; i++)
            {
                if (i > 0 && i != 5)
                {
                    // Vertical positions are not rounded. Example: Padding.Left 8, width 183, i =
                    // 3 gives 8 + 0.5 + 54.9 = 63.4.
                    pos = Padding.Left + halfLineThickness + i * width / 10d;
                    drawingContext.DrawLine(gridPen,
                        new Point(pos, Padding.Top),
                        new Point(pos, Padding.Top + height + lineThickness)
                    );
                }

                if (i != 5)
                {
                    // In absolute layout the bottom line (i = 10) is skipped because the
                    // horizontal axis is drawn there.
                    if (isRelative || i < 10)
                    {
                        // Rounding and then adding half the thickness centres the 1-unit line on a
                        // pixel row. Example: Padding.Top 8, height 183, i = 3 gives round(62.9) +
                        // 0.5 = 63.5.
                        pos = Math.Round(Padding.Top + i * height / 10d) + halfLineThickness;
                        drawingContext.DrawLine(gridPen,
                            new Point(Padding.Left, pos),
                            new Point(Padding.Left + width + lineThickness, pos)
                        );
                    }
                }
            }

            // Color.Multiply also scales alpha, so the grid alpha is restored on the next line,
            // keeping the hue grid translucent.
            Color gridAxisColor = Color.Multiply(gridBrush.Color, 1.5f);
            gridAxisColor.A = gridBrush.Color.A;
            Pen gridAxisPen = new Pen(new SolidColorBrush(gridAxisColor), lineThickness);

            // The centre vertical line is drawn in every mode.
            pos = Math.Round(Padding.Left + width / 2d) + halfLineThickness;
            drawingContext.DrawLine(gridAxisPen,
                new Point(pos, Padding.Top),
                new Point(pos, Padding.Top + height)
            );

            // Absolute layout adds a centre horizontal line and a diagonal from bottom-left to
            // top-right.
            if (!isRelative)
            {
                pos = Math.Round(Padding.Top + height / 2d) + halfLineThickness;
                drawingContext.DrawLine(gridAxisPen,
                    new Point(Padding.Left, pos),
                    new Point(Padding.Left + width, pos)
                );

                drawingContext.DrawLine(gridAxisPen,
                    new Point(Padding.Left, Padding.Top + height),
                    new Point(Padding.Left + width, Padding.Top)
                );
            }

            // Draw axes

            SolidColorBrush axesBrush = new SolidColorBrush(Color.FromArgb(255, 96, 96, 96));
            // Each label is drawn twice: first in this faint black, then again one unit up and
            // left in the axes color, giving an inset look.
            SolidColorBrush textInBrush = new SolidColorBrush(Color.FromArgb(32, 0, 0, 0));
            Pen axesPen = new Pen(axesBrush, lineThickness);
            axesPen.StartLineCap = PenLineCap.Flat;
            axesPen.EndLineCap = PenLineCap.Flat;
            axesPen.LineJoin = PenLineJoin.Bevel;

            FormattedText text;
            Point textPos;
            double y;

            // A throwaway TextBlock takes the "NormalFont" style so its font family, style,
            // weight, stretch and size can be read for FormattedText; FindResource throws if the
            // key is absent.
            TextBlock txt = new TextBlock();
            txt.Style = (Style)FindResource("NormalFont");
            Typeface txtType = new Typeface(txt.FontFamily, txt.FontStyle, txt.FontWeight, txt.FontStretch);

            pos = Padding.Left + halfLineThickness;
            y = RenderSize.Height;
            // The vertical axis spans the whole height in relative layout; in absolute layout it
            // stops at the bottom padding, where the horizontal axis meets it.
            if (!isRelative) y -= Padding.Bottom;
            drawingContext.DrawLine(axesPen,
                new Point(pos, 0),
                new Point(pos, y)
            );
            // Places the up-pointing arrow tip at the top end of the vertical axis.
            drawingContext.PushTransform(new TranslateTransform(pos, 0));
            drawingContext.DrawGeometry(null, axesPen, GetArrowHead());
            drawingContext.Pop();

            if (curve != null)
            {
                // The label text comes from the key "AxisShort" plus the output axis name;
                // relative curves get a "+" prefix.
                text = new FormattedText((isRelative ? "+" : "") + Strings.Get("AxisShort" + curve.OutputAxis), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, txtType, txt.FontSize, textInBrush);
                textPos = new Point(Padding.Left + arrowSize + 1, 1);
                drawingContext.DrawText(text, textPos);
                text.SetForegroundBrush(axesBrush);
                drawingContext.DrawText(text, textPos - new Vector(1, 1));
            }

            if (isRelative)
            {
                // Relative layout adds a second arrow at the bottom edge, flipped by the -1
                // vertical scale so it points down; the two pushes are matched by the two pops.
                drawingContext.PushTransform(new TranslateTransform(pos, RenderSize.Height));
                drawingContext.PushTransform(new ScaleTransform(1, -1));
                drawingContext.DrawGeometry(null, axesPen, GetArrowHead());
                drawingContext.Pop();
                drawingContext.Pop();

                // The "-" label sits at the bottom-left and is drawn once, without the faint copy.
                text = new FormattedText("-" + Strings.Get("AxisShort" + curve.OutputAxis), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, txtType, txt.FontSize, axesBrush);
                drawingContext.DrawText(text, new Point(Padding.Left + arrowSize, RenderSize.Height - text.Height));
            }

            // The horizontal axis runs through the middle in relative layout and along the bottom
            // padding edge in absolute layout.
            if (isRelative)
            {
                y = Math.Round(Padding.Top + height / 2d) + halfLineThickness;
            }
            else
            {
                y = Math.Round(RenderSize.Height - Padding.Bottom) - halfLineThickness;
            }
            drawingContext.DrawLine(axesPen,
                new Point(Padding.Left, y),
                new Point(RenderSize.Width, y)
            );
            drawingContext.PushTransform(new TranslateTransform(RenderSize.Width, y));
            // Rotating the up-pointing arrow by 90 degrees makes it point right, with its tip at
            // the right edge of the control.
            drawingContext.PushTransform(new RotateTransform(90));
            drawingContext.DrawGeometry(null, axesPen, GetArrowHead());
            drawingContext.Pop();
            drawingContext.Pop();

            if (curve != null)
            {
                text = new FormattedText(Strings.Get("AxisShort" + curve.InputAxis), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, txtType, txt.FontSize, textInBrush);
                // Right-aligns the input label just left of the arrow and above the axis line.
                textPos = new Point(RenderSize.Width - text.Width - arrowSize / 2 + 1, y + lineThickness * 0.5 - arrowSize - text.Height + 1);
                drawingContext.DrawText(text, textPos);
                text.SetForegroundBrush(axesBrush);
                drawingContext.DrawText(text, textPos - new Vector(1, 1));
            }
        }

        #region IWeakEventListener Members

        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
        {
            // The event's content is ignored; any notification, here the language change, just
            // triggers a redraw, and true reports it as handled.
            InvalidateVisual();
            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the padding inside the component.
        /// </summary>
        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        /// <summary>
        /// Redraws only when a curve is assigned, not when the assigned curve changes internally.
        /// </summary>
        public Curve Curve
        {
            get { return curve; }
            set
            {
                curve = value;
                InvalidateVisual();
            }
        }

        #endregion
    }

    /// <summary>
    /// Shader effect for Hue x Hue
    /// </summary>
    class HueByHueEffect : ShaderEffect
    {
        /// <summary>
        /// Created once for the type from a relative resource URI and shared by every instance of
        /// the effect.
        /// </summary>
        private static PixelShader pixelShader = new PixelShader()
        {
            UriSource = new Uri("Draverix.Graide.ColorCurves.Gui;component/Resources/HueByHue.cso", UriKind.Relative)
        };

        public HueByHueEffect()
        {
            PixelShader = pixelShader;
        }
    }

    /// <summary>
    /// Shader effect for Hue x Saturation
    /// </summary>
    class HueBySatEffect : ShaderEffect
    {
        /// <summary>
        /// Same shared loading as the hue-by-hue effect, using a different shader resource.
        /// </summary>
        private static PixelShader pixelShader = new PixelShader()
        {
            UriSource = new Uri("Draverix.Graide.ColorCurves.Gui;component/Resources/HueBySat.cso", UriKind.Relative)
        };

        public HueBySatEffect()
        {
            PixelShader = pixelShader;
        }
    }

    /// <summary>
    /// Shader effect for Hue x Luminosity
    /// </summary>
    class HueByLumEffect : ShaderEffect
    {
        /// <summary>
        /// Same shared loading, using the luminosity shader resource.
        /// </summary>
        private static PixelShader pixelShader = new PixelShader()
        {
            UriSource = new Uri("Draverix.Graide.ColorCurves.Gui;component/Resources/HueByLum.cso", UriKind.Relative)
        };

        public HueByLumEffect()
        {
            PixelShader = pixelShader;
        }
    }
}

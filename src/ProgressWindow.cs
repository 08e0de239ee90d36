/*
 * Shows a small non-activating card near the bottom-right of the work area, listing progress items
 * as "state: title" under a drawn mark, with an Open button. ShowProgress stores the request id
 * and rebuilds the content on each call, and an empty list hides the window instead. OpenCurrent,
 * reached from the button or from outside, emits a flow_action "open" event for the stored id when
 * the Select effect is allowed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;

namespace MelsaTra;

internal sealed class ProgressWindow : NoActivateWindow
{
    private readonly Action<object> emit;
    private readonly Func<NativeAcceptanceEffect, bool> allowsEffect;
    /// <summary>
    /// Last id given to ShowProgress; while it is blank, OpenCurrent emits nothing.
    /// </summary>
    private string requestId = "";

    public ProgressWindow(Action<object> emit, Func<NativeAcceptanceEffect, bool> allowsEffect)
    {
        this.emit = emit;
        this.allowsEffect = allowsEffect;
    }

    public void ShowProgress(string requestId, List<ProgressItem> items)
    {
        // Stored before the empty check, so the id is updated even when the window hides.
        this.requestId = requestId;
        if (items.Count == 0)
        {
            Hide();
            return;
        }

        var panel = new StackPanel { Orientation = Orientation.Vertical, Width = 340 };
        panel.Children.Add(CreateBrandMark());
        foreach (var item in items)
        {
            panel.Children.Add(new TextBlock
            {
                Text = item.State + ": " + item.Title,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(247, 247, 250)),
            });
        }
        var open = new Button
        {
            Content = "Open",
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            Background = new SolidColorBrush(Color.FromRgb(51, 115, 235)),
            Foreground = Brushes.White,
            BorderBrush = Brushes.Transparent,
        };
        open.Click += (_, _) => OpenCurrent();
        panel.Children.Add(open);
        Content = Card(panel);
        // Fixed offsets from the work area's bottom-right corner: 380 left of the right edge for
        // the 340-wide panel, and 180 above the bottom.
        Left = SystemParameters.WorkArea.Right - 380;
        Top = SystemParameters.WorkArea.Bottom - 180;
        Show();
    }

    /// <summary>
    /// Draws the mark from shared geometry scaled by 9/32, so a point at (32, 32) lands at (9, 9).
    /// Stroke width 2.4 × 9/32 is about 0.68, which Math.Max raises to 1.0.
    /// </summary>
    private static FrameworkElement CreateBrandMark()
    {
        const double scale = 9.0 / 32.0;
        var brush = new SolidColorBrush(Color.FromRgb(241, 250, 245));
        var canvas = new Canvas
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 0, 4),
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var edge = new Polyline
        {
            Stroke = brush,
            StrokeThickness = Math.Max(1.0, 2.4 * scale),
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        foreach (var point in WelravikProgressMarkGeometry.Cell)
        {
            edge.Points.Add(new Point(point.X * scale, point.Y * scale));
        }
        // Repeating the first point closes the outline.
        edge.Points.Add(edge.Points[0]);
        canvas.Children.Add(edge);
        foreach (var line in WelravikProgressMarkGeometry.Spokes)
        {
            canvas.Children.Add(new Line
            {
                X1 = line.Start.X * scale,
                Y1 = line.Start.Y * scale,
                X2 = line.End.X * scale,
                Y2 = line.End.Y * scale,
                Stroke = brush,
                StrokeThickness = Math.Max(1.0, 2.4 * scale),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Opacity = 0.7,
            });
        }
        // The faint halo is added first so the solid node draws on top of it.
        AddNode(canvas, WelravikProgressMarkGeometry.NodeHaloRadius * scale, brush, 0.18);
        AddNode(canvas, WelravikProgressMarkGeometry.NodeRadius * scale, brush, 1.0);
        return canvas;
    }

    private static void AddNode(Canvas canvas, double radius, Brush brush, double opacity)
    {
        var center = WelravikProgressMarkGeometry.NodeCenter;
        // The centre is scaled by canvas width over ViewBox, while the caller passes a radius
        // already scaled by 9/32.
        var scale = canvas.Width / WelravikProgressMarkGeometry.ViewBox;
        var node = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = brush, Opacity = opacity };
        // Offsetting by the radius puts the ellipse's centre at the scaled node centre.
        Canvas.SetLeft(node, center.X * scale - radius);
        Canvas.SetTop(node, center.Y * scale - radius);
        canvas.Children.Add(node);
    }

    /// <summary>
    /// Checks Select before anything else, and it never hides the window.
    /// </summary>
    public void OpenCurrent()
    {
        if (!allowsEffect(NativeAcceptanceEffect.Select))
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(requestId))
        {
            emit(new
            {
                type = "flow_action",
                requestId,
                action = "open",
            });
        }
    }
}

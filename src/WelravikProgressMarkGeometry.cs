/*
 * Fixed geometry and colors for a progress mark drawn in a 64-unit square view box. It holds a
 * hexagon outline, four spokes meeting at a centre node, node and halo radii, and two RGB colours.
 */
namespace MelsaTra;

readonly record struct WelravikMarkLine(WelravikMarkPoint Start, WelravikMarkPoint End);

readonly record struct WelravikMarkRgb(double R, double G, double B);

static class WelravikProgressMarkGeometry
{
    internal const double ViewBox = 64;
    internal const double NodeRadius = 3.4;
    internal const double NodeHaloRadius = 6.5;

    /// <summary>
    /// The six hexagon vertices run clockwise from the top point (32, 9).
    /// </summary>
    internal static readonly IReadOnlyList<WelravikMarkPoint> Cell =
    [
        new WelravikMarkPoint(32, 9),
        new WelravikMarkPoint(52, 21),
        new WelravikMarkPoint(52, 43),
        new WelravikMarkPoint(32, 55),
        new WelravikMarkPoint(12, 43),
        new WelravikMarkPoint(12, 21)
    ];

    /// <summary>
    /// The spokes join four of the six vertices to the centre (32, 32): top, both right, and lower
    /// left. The bottom and upper-left vertices get none.
    /// </summary>
    internal static readonly IReadOnlyList<WelravikMarkLine> Spokes =
    [
        new WelravikMarkLine(new WelravikMarkPoint(32, 9), new WelravikMarkPoint(32, 32)),
        new WelravikMarkLine(new WelravikMarkPoint(52, 21), new WelravikMarkPoint(32, 32)),
        new WelravikMarkLine(new WelravikMarkPoint(52, 43), new WelravikMarkPoint(32, 32)),
        new WelravikMarkLine(new WelravikMarkPoint(12, 43), new WelravikMarkPoint(32, 32))
    ];

    internal static readonly WelravikMarkPoint NodeCenter = new(32, 32);
    /// <summary>
    /// Each channel is divided by 255, so for example 241 becomes about 0.945 and every value lies
    /// in 0..1.
    /// </summary>
    internal static readonly WelravikMarkRgb MonochromeRgb = new(241.0 / 255.0, 250.0 / 255.0, 245.0 / 255.0);
    internal static readonly WelravikMarkRgb WindowsCardRgb = new(25.0 / 255.0, 28.0 / 255.0, 33.0 / 255.0);
}

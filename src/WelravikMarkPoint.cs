namespace MelsaTra;

/// <summary>
/// A point in the X/Y coordinates of the WelravikChrome file.
/// </summary>
internal readonly record struct WelravikMarkPoint(double X, double Y);

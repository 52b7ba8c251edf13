/*
 * Builds a fixed set of icon shapes from SVG path syntax. Each is parsed once, when the class is
 * first touched, and then shared through read-only static properties. Coordinates assume the 24x24
 * box, so callers scale to their own size.
 */
using Avalonia.Media;

namespace DalvaFen.Views;

/// <summary>
/// Vector glyphs as StreamGeometry, each drawn in a 24x24 viewport.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Any malformed path string makes StreamGeometry.Parse throw, and that would fail type
    /// initialization for every icon at once.
    /// </summary>
    private static Geometry Parse(string data) => StreamGeometry.Parse(data);

    public static Geometry Folder { get; } = Parse(
        "M3,7 V18 A1.5,1.5 0 0 0 4.5,19.5 H19.5 A1.5,1.5 0 0 0 21,18 V9.5 A1.5,1.5 0 0 0 19.5,8 H11.5 L9.5,5.5 H4.5 A1.5,1.5 0 0 0 3,7 Z");
    /// <summary>
    /// Download, Pause, Check and Back are only open line segments, so they show only when drawn
    /// with a stroke pen.
    /// </summary>
    public static Geometry Download { get; } = Parse(
        "M12,3.5 V15 M7,10.5 L12,15.5 L17,10.5 M4.5,20 H19.5");
    public static Geometry Play { get; } = Parse(
        "M8,5 L19,12 L8,19 Z");
    public static Geometry Pause { get; } = Parse(
        "M8.5,5.5 V18.5 M15.5,5.5 V18.5");
    public static Geometry Check { get; } = Parse(
        "M4.5,12.5 L9.5,17.5 L19.5,6.5");
    public static Geometry Sync { get; } = Parse(
        "M19.5,12 A7.5,7.5 0 0 1 6.2,16.8 M4.5,12 A7.5,7.5 0 0 1 17.8,7.2 M17.8,3.5 V7.2 H14.1 M6.2,20.5 V16.8 H9.9");
    public static Geometry Warning { get; } = Parse(
        "M12,3.5 L21.5,20 H2.5 Z M12,9.5 V14 M12,16.8 V17.2");
    /// <summary>
    /// An SVG arc whose start and end points match draws nothing, so the end is set just short of
    /// the start to get an almost full circle.
    /// </summary>
    public static Geometry Error { get; } = Parse(
        "M12,3 A9,9 0 1 1 11.99,3 Z M8.8,8.8 L15.2,15.2 M15.2,8.8 L8.8,15.2");
    public static Geometry Info { get; } = Parse(
        "M12,3 A9,9 0 1 1 11.99,3 Z M12,11 V16.5 M12,7.6 V8");
    public static Geometry Offline { get; } = Parse(
        "M2.5,9 A14,14 0 0 1 21.5,9 M5.5,12.5 A9.5,9.5 0 0 1 18.5,12.5 M8.6,16 A5,5 0 0 1 15.4,16 M12,19.5 V19.6 M3.5,3.5 L20.5,20.5");
    /// <summary>
    /// The second subpath closes a circle from two half arcs, because a single arc cannot span 360
    /// degrees.
    /// </summary>
    public static Geometry Gear { get; } = Parse(
        "M19.02,9.67 L21.31,10.11 L21.31,13.89 L19.02,14.33 L18.61,15.32 L19.92,17.25 L17.25,19.92 L15.32,18.61 L14.33,19.02 L13.89,21.31 L10.11,21.31 L9.67,19.02 L8.68,18.61 L6.75,19.92 L4.08,17.25 L5.39,15.32 L4.98,14.33 L2.69,13.89 L2.69,10.11 L4.98,9.67 L5.39,8.68 L4.08,6.75 L6.75,4.08 L8.68,5.39 L9.67,4.98 L10.11,2.69 L13.89,2.69 L14.33,4.98 L15.32,5.39 L17.25,4.08 L19.92,6.75 L18.61,8.68 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 Z");
    public static Geometry Back { get; } = Parse(
        "M19.5,12 H4.5 M10.5,6 L4.5,12 L10.5,18");
    public static Geometry Log { get; } = Parse(
        "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9,12.5 H16 M9,16 H16");
}

using System.Windows;

namespace Common.Tools
{
    /// <summary>
    /// Exposes two corner points, top-left and bottom-right, as WPF Points.
    /// </summary>
    public interface IImageVisualizer
    {
        Point TopLeft { get; }
        Point BottomRight { get; }

    }
}

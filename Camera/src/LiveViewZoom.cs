namespace Camera
{
    /// <summary>
    /// Enum order is Fit, 5x, 10x.
    /// </summary>
    public enum LiveViewZoom
    {
        /// <summary>
        /// Fit (no zooming)
        /// </summary>
        Fit,
        /// <summary>
        /// Zoom * 5
        /// </summary>
        Zoom5x,
        /// <summary>
        /// Zoom * 10
        /// </summary>
        Zoom10x
    }
}

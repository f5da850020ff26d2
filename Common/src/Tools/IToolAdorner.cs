using System.Windows.Media.Imaging;

namespace Common.Tools
{
    /// <summary>
    /// Graphical overlay of an image tool, drawn on the visualizer that is assigned to it.
    /// </summary>
    public interface IToolAdorner
    {
        /// <summary>
        /// Implement this function to scale the graphical representation of the tool based on the zoom level (e.g. changing the size of handles)
        /// </summary>
        bool SetZoomLevel(double in_dZoom);
    
        
        /// <summary>
        /// Reimplement this function for tools where the underlying image changes  
        /// </summary>
       bool ImageUpdated(BitmapSource image, bool isMainImage);

        /// <summary>
        /// Write-only, so the adorner must keep the reference if it needs it later.
        /// </summary>
        IImageVisualizer Visualizer { set; }
    }
}

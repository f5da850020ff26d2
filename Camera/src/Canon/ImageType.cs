/*
 * Kinds of Canon image buffers, and the callback that delivers them.
 */
namespace Camera.Canon
{
    public enum ImageType{PhotoImage, LiveViewImage, TempImage, RawImage}
    public delegate void OnImageRecieved(byte[] buffer, ImageType imageType);
}

namespace NativeInterop
{
    public partial class MetadataParserHandle
    {
        /// <summary>
        /// Lets go of the native parser pointer, on Dispose and on finalization alike.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            m_pointer = null;
        }

        ~MetadataParserHandle()
        {
            Dispose(false);
        }
    }

    public partial class MovieExporterHandle
    {
        /// <summary>
        /// Lets go of the native exporter pointer, on Dispose and on finalization alike.
        /// </summary>
        protected virtual unsafe void Dispose(bool disposing)
        {
            m_pointer = null;
        }

        ~MovieExporterHandle()
        {
            Dispose(false);
        }
    }
}

// Stand-in for the C++ runtime pieces and native types that the interop layer calls or points at; memory comes from Marshal's allocator.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The C++ runtime calls of the interop layer: operator delete[], wide-string assign and operator
/// delete.
/// </summary>
internal static unsafe class Module1
{
    /// <summary>
    /// operator delete[]: releases a native buffer; a null pointer is ignored.
    /// </summary>
    internal static void delete_array(void* buffer)
    {
        if (buffer != null)
            Marshal.FreeHGlobal((IntPtr)buffer);
    }

    internal static void delete(void* pointer)
    {
        if (pointer != null)
            Marshal.FreeHGlobal((IntPtr)pointer);
    }

    /// <summary>
    /// Assigns count characters of source from position on to target (the rest of source when
    /// count runs past its end). Up to 7 characters stay inline; more go to a heap buffer whose
    /// capacity is the length.
    /// </summary>
    internal static std.WideString* assign(std.WideString* target, std.WideString* source, uint position, uint count)
    {
        uint length = *(uint*)((byte*)source + 16);
        if (position > length)
            throw new ArgumentOutOfRangeException(nameof(position));
        uint n = Math.Min(count, length - position);

        char* from = 8u <= *(uint*)((byte*)source + 20) ? *(char**)source : (char*)source;
        string text = new string(from, (int)position, (int)n);

        std.WideString.Release(target);
        char* to = (char*)target;
        if (n > 7)
        {
            to = (char*)Marshal.AllocHGlobal((int)(n + 1) * sizeof(char));
            *(char**)target = to;
            *(uint*)((byte*)target + 20) = n;
        }
        for (int i = 0; i < n; i++)
            to[i] = text[i];
        to[n] = '\0';
        *(uint*)((byte*)target + 16) = n;
        return target;
    }
}

[global::System.Runtime.CompilerServices.NativeCppClass()]
[global::Microsoft.VisualC.MiscellaneousBits(64)]
[global::Microsoft.VisualC.DebugInfoInPDB()]
internal struct HINSTANCE__
{
}

namespace MetadataParser
{
    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    public struct IMetadataParser2
    {
    }
}

namespace movieexporter
{
    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    public struct IMovieExporter5
    {
    }
}

namespace ImageProcessorWrapper
{
    /// <summary>
    /// The image maker that a movie export draws its frames from.
    /// </summary>
    public class ExportImageMakerWrapper
    {
    }
}

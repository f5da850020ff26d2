/*
 * Wraps native resources for managed callers: holders that release an unmanaged char buffer or a
 * Unicode HGlobal copy of a string, handle classes that expose raw IMetadataParser2 and
 * IMovieExporter5 pointers, and a movie exporter wrapper that owns an exporter handle plus a
 * loaded module handle. marshal_context disposes every IDisposable entry in its cleanup list in
 * one step, so holders kept there are released together. ModuleUninitializer keeps a stack of
 * handlers that run when the app domain unloads or the process exits. MetadataField and the
 * StringEncoding, Quality and Format enums carry metadata and export settings, and the std structs
 * give copy and release helpers over raw native layouts.
 */
namespace msclr.interop
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Holds one unmanaged sbyte buffer and hands it to Module1.delete_array when disposed, whether
    /// through Dispose or the finalizer path.
    /// </summary>
    internal class NativePointerHolder : context_node_base, IDisposable
    {
        unsafe private sbyte* _ptr;

        private unsafe void ReleasePointer()
        {
            global::Module1.delete_array(_ptr);
        }

        private unsafe void FinalizePointer()
        {
            global::Module1.delete_array(_ptr);
        }

        /// <summary>
        /// Both branches pass the same _ptr to Module1.delete_array; the disposing flag only
        /// decides whether it goes directly or through FinalizePointer.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing) {
                global::Module1.delete_array(_ptr);
            } else {
                FinalizePointer();
            }
        }

        /// <summary>
        /// Standard dispose pattern: run the explicit release path, then tell the GC that
        /// finalization is no longer needed for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Makes a NUL-terminated UTF-16 copy of a managed string in HGlobal memory and frees it on
    /// dispose, so the char pointer given to the caller is usable only until this holder is
    /// disposed.
    /// </summary>
    internal class HGlobalStringHolder : context_node_base, IDisposable
    {
        /// <summary>
        /// Address of the HGlobal block; IntPtr.Zero means there is nothing to free.
        /// </summary>
        private nint _ip;

        /// <param name="_to_object">
        /// Type: <c>wchar_t&#0042;</c><sbr />The destination object.
        /// </param>
        /// <param name="_from_object">
        /// Type: <c>System::String^</c><sbr />The source object.
        /// </param>
        public unsafe HGlobalStringHolder(char** _to_object, string _from_object)
        {
            // Marshal.StringToHGlobalUni returns IntPtr.Zero for a null string, so a null source
            // writes a null pointer to *_to_object and Dispose then skips FreeHGlobal.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip;
        }

        private void ReleaseHandle()
        {
            if (_ip != IntPtr.Zero) {
                Marshal.FreeHGlobal(_ip);
            }
        }

        private void FinalizeHandle()
        {
            if (_ip != IntPtr.Zero) {
                Marshal.FreeHGlobal(_ip);
            }
        }

        /// <summary>
        /// The IntPtr.Zero check appears in both paths, so a holder built from a null string frees
        /// nothing either way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing) {
                if (_ip != IntPtr.Zero) {
                    Marshal.FreeHGlobal(_ip);
                }
            } else {
                FinalizeHandle();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace NativeInterop
{
    using std;
    using System;
    using System.Collections.Generic;

    public partial class MetadataParserHandle : IDisposable
    {
        /// <summary>
        /// Raw native parser interface pointer held by this handle; Get hands it out unchanged.
        /// </summary>
        unsafe protected MetadataParser.IMetadataParser2* m_pointer;

        /// <returns>
        /// Type: <b>MetadataParser::IMetadataParser2&#0042;</b><sbr />
        /// </returns>
        public unsafe MetadataParser.IMetadataParser2* Get()
        {
            // Returns the stored pointer as is; no copy or reference count change is made here.
            return m_pointer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace std
{
    using NativeInterop;
    using System.Collections.Generic;
    using msclr.interop;

    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    internal struct NativeAssignable 
    {
        /// <summary>
        /// Copies between two native values of this struct through raw pointers.
        /// </summary>
        public static unsafe void CopyFrom(std.NativeAssignable* target, std.NativeAssignable* source)
        {
        }
    }
}

namespace NativeInterop
{
    using System.Collections.Generic;

    public class MetadataField
    {
        /// <summary>
        /// Defaults to StringEncoding.NONE in every constructor that does not take an encoding.
        /// </summary>
        private StringEncoding _encoding;
        private object _value;
        private string _fieldName;

        /// <summary>
        ///   <para>Initializes the MetadataField class instance.</para>
        /// </summary>
        /// 
        ///<param name="FieldName">
        /// Type: <c>const String^</c><sbr />Name of the field.
        /// </param>
        ///
        ///<param name="Value">
        /// Type: <c>const Object^</c><sbr />Value of the field.
        /// </param>
        ///
        ///<param name="Encoding">
        /// Type: <c>const StringEncoding</c><sbr />Defines how the string is saved in the text file. Possible values are: NONE for normal encoding, CDATA for wrapping the data in unparsed CDATA format and BASE64 for base64 encoding.
        /// </param>
        public MetadataField(string FieldName, object Value, StringEncoding Encoding)
        {
            _fieldName = FieldName;
            _value = Value;
            _encoding = Encoding;
        }

        /// <summary>
        ///   <para>Initializes the MetadataField class instance.</para>
        /// </summary>
        /// 
        ///<param name="FieldName">
        /// Type: <c>const String^</c><sbr />Name of the field.
        /// </param>
        ///
        ///<param name="Value">
        /// Type: <c>const Object^</c><sbr />Value of the field.
        /// </param>
        public MetadataField(string FieldName, object Value)
        {
            _fieldName = FieldName;
            _value = Value;
            // A field built without an encoding is written as normal text.
            _encoding = StringEncoding.NONE;
        }

        /// <summary>
        ///   <para>Initializes the MetadataField class instance.</para>
        /// </summary>
        public MetadataField()
        {
            // Name and value stay null until set through the properties.
            _encoding = StringEncoding.NONE;
        }

        /// <summary>
        ///   <para>Defines how the string is saved in the text file. Possible values are: NONE for normal encoding, CDATA for wrapping the data in unparsed CDATA format and BASE64 for base64 encoding.</para>
        /// </summary>
        ///
        /// <returns>
        /// Type: <b>StringEncoding</b><sbr />
        /// </returns>
        public StringEncoding Encoding
        {
            get
            {
                return _encoding;
            }
            set
            {
                _encoding = value;
            }
        }

        /// <summary>
        ///   <para>Value of the field.</para>
        /// </summary>
        /// 
        /// <returns>
        /// Type: <b>Object^</b><sbr />
        /// </returns>
        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        ///   <para>Name of the field.</para>
        /// </summary>
        /// 
        /// <returns>
        /// Type: <b>String^</b><sbr />
        /// </returns>
        public string FieldName
        {
            get
            {
                return _fieldName;
            }
            set
            {
                _fieldName = value;
            }
        }
    }
}

namespace NativeInterop
{
    using ImageProcessorWrapper;
    using std;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Owns a native movie exporter through MovieExporterHandle plus the module handle the exporter
    /// was loaded from, and keeps frame rate, quality, format and image maker settings as plain
    /// properties.
    /// </summary>
    public class MovieExporterWrapper : IDisposable
    {
        private uint _frameRate;
        private Quality _movieQuality;
        private Format _movieFormat;
        private ExportImageMakerWrapper _exportImageMaker;
        /// <summary>
        /// Set together with a live exporter handle; IsInitialized requires both, and Dispose
        /// clears it.
        /// </summary>
        private bool m_bIsInitialized;
        /// <summary>
        /// Module handle passed to FreeLibrary during Dispose.
        /// </summary>
        unsafe private HINSTANCE__* m_hMovieExporterDll;
        private MovieExporterHandle m_pExporter;

        private void EmptyHook1()
        {
        }

        private void EmptyHook2()
        {
        }

        /// <summary>
        /// Stored as given; no range is enforced here, so zero is accepted.
        /// </summary>
        public uint FrameRate
        {
            get
            {
                return _frameRate;
            }
            set
            {
                _frameRate = value;
            }
        }

        public Quality MovieQuality
        {
            get
            {
                return _movieQuality;
            }
            set
            {
                _movieQuality = value;
            }
        }

        public Format MovieFormat
        {
            get
            {
                return _movieFormat;
            }
            set
            {
                _movieFormat = value;
            }
        }

        public ExportImageMakerWrapper ExportImageMaker
        {
            get
            {
                return _exportImageMaker;
            }
            set
            {
                _exportImageMaker = value;
            }
        }

        /// <summary>
        /// True only when the initialized flag is set and the exporter handle yields a non-null
        /// native pointer; op_Implicit and Get both return the same m_pointer.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool IsInitialized()
        {
            if (m_bIsInitialized) {
                MovieExporterHandle exporter = m_pExporter;
                if (exporter.op_Implicit() != null && exporter.Get() != null) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Win32 FreeLibrary lowers the load count of a module; its result is ignored by Dispose.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern unsafe int FreeLibrary(HINSTANCE__* hLibModule);

        /// <summary>
        /// Releases the native exporter first, then unloads the module that holds its code.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // The exporter handle is a managed object, so it is disposed only on the explicit
            // path; nulling it keeps a second Dispose from reaching it again.
            if (disposing && m_pExporter != null)
            {
                m_pExporter.Dispose();
                m_pExporter = null;
            }
            // The module handle is native and is released on both paths; setting it to null makes
            // a repeat Dispose skip FreeLibrary.
            if (m_hMovieExporterDll != null)
            {
                FreeLibrary(m_hMovieExporterDll);
                m_hMovieExporterDll = null;
            }
            // After this, IsInitialized reports false even if the object is still referenced.
            m_bIsInitialized = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace NativeInterop
{
    using System;
    using System.Collections.Generic;
    using std;

    public partial class MovieExporterHandle : IDisposable
    {
        /// <summary>
        /// Raw pointer to the native exporter interface, returned by both Get and op_Implicit.
        /// </summary>
        unsafe protected movieexporter.IMovieExporter5* m_pointer;

        /// <returns>
        /// Type: <b>movieexporter::IMovieExporter5&#0042;</b><sbr />
        /// </returns>
        public unsafe movieexporter.IMovieExporter5* Get()
        {
            return m_pointer;
        }

        /// <returns>
        /// Type: <b>movieexporter::IMovieExporter5&#0042;</b><sbr />
        /// </returns>
        public unsafe movieexporter.IMovieExporter5* op_Implicit()
        {
            return m_pointer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}

namespace std
{
    using NativeInterop;
    using System.Collections.Generic;

    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 28)]
    [global::System.Runtime.CompilerServices.UnsafeValueType()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    internal struct WideString 
    {
        /// <summary>
        /// Resets the 28-byte target to an empty state before assigning, so Module1.assign never
        /// sees leftover contents: the int at offset 20 becomes 7, the int at offset 16 becomes 0
        /// and the first short becomes 0, then the whole of _Right is copied from position 0 with
        /// uint.MaxValue as the count.
        /// </summary>
        public static unsafe void CopyInit(std.WideString* target, std.WideString* _Right)
        {
            *(int*)((byte*)target + 20) = 7;
            *(int*)((byte*)target + 16) = 0;
            *(short*)target = 0;
            global::Module1.assign(target, _Right, 0u, uint.MaxValue);
        }

        /// <summary>
        /// Calls Module1.delete on the pointer stored in the first bytes only when the int at
        /// offset 20 is at least 8; with 7 nothing is deleted, with 15 delete is called. In both
        /// cases the struct is then reset to the same empty state CopyInit starts from.
        /// </summary>
        public static unsafe void Release(std.WideString* target)
        {
            if (8u <= (uint)*(int*)((byte*)target + 20)) {
                global::Module1.delete(*(void**)target);
            }
            *(int*)((byte*)target + 20) = 7;
            *(int*)((byte*)target + 16) = 0;
            *(short*)target = 0;
        }
    }
}

namespace std
{
    using System.Collections.Generic;

    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    internal struct NativeBlockValue 
    {
        public static unsafe void CopyValue(std.NativeBlockValue* target, std.NativeBlockValue* source)
        {
        }
    }
}

namespace std
{
    using System.Collections.Generic;

    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    internal struct NativeBlockRef 
    {
        public static unsafe void MoveFrom(std.NativeBlockRef* target, std.NativeBlockRef* source)
        {
        }
    }
}

namespace std
{
    using NativeInterop;
    using System.Collections.Generic;

    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    internal struct NativeCopyable 
    {
        public static unsafe void AssignFrom(std.NativeCopyable* target, std.NativeCopyable* source)
        {
        }
    }
}

namespace std
{
    using std;
    using System.Collections.Generic;

    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    internal struct NativeDuplicable 
    {
        public static unsafe void DuplicateFrom(std.NativeDuplicable* target, std.NativeDuplicable* source)
        {
        }
    }
}

namespace std
{
    using NativeInterop;
    using System;
    using System.Collections.Generic;

    [global::System.Runtime.CompilerServices.NativeCppClass()]
    [global::Microsoft.VisualC.MiscellaneousBits(64)]
    [global::Microsoft.VisualC.DebugInfoInPDB()]
    internal struct NativeReplaceable 
    {
        public static unsafe void ReplaceFrom(std.NativeReplaceable* target, std.NativeReplaceable* source)
        {
        }
    }
}

namespace CrtImplementationDetails
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Threading;

    /// <summary>
    /// Process-wide singleton stack of cleanup handlers, run when the domain unloads or the process
    /// exits.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        internal static ModuleUninitializer _ModuleUninitializer;

        /// <summary>
        /// Guards both pushing handlers and running them, so a handler cannot be added while the
        /// stack is being walked.
        /// </summary>
        private static object @lock;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock object is created before the singleton, because constructing the singleton
            // subscribes handlers that use the lock.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate is subscribed to both DomainUnload and ProcessExit, so whichever event
            // fires runs the registered handlers.
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        /// <summary>
        /// Prepares the handler ahead of time with PrepareDelegate so it is ready before unload,
        /// then pushes it under the lock.
        /// </summary>
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                RuntimeHelpers.PrepareConstrainedRegions();
                // lockTaken is set only if Monitor.Enter actually acquired the lock, and the
                // finally calls Monitor.Exit only in that case.
                Monitor.Enter(@lock, ref lockTaken);
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            } finally {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                IEnumerator t = this.GetEnumerator();
                try {
                    // An exception thrown by a handler ends the loop; the finally blocks still
                    // dispose the enumerator and release the lock.
                    while (t.MoveNext()) {
                        ((EventHandler)t.Current).Invoke(source, arguments);
                    }
                } finally {
                    IDisposable dispose = t as IDisposable;
                    if (dispose != null) {
                        dispose.Dispose();
                    }
                }
            } finally {
                if (lockTaken)
                    Monitor.Exit(@lock);
            }
        }
    }
}

namespace CrtImplementationDetails
{
    using std;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using System.Security.Permissions;

    [global::System.Serializable()]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// Serialization constructor required for a [Serializable] exception type to be rebuilt
        /// from SerializationInfo.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}

namespace msclr.interop
{
    using CrtImplementationDetails;
    using std;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    internal class context_node_base
    {
        public context_node_base()
        {
        }

        /// <summary>
        /// Static flag that is true from type load; it is shared by every subclass, including both
        /// holder types above.
        /// </summary>
        public static bool _Needs_Context = true;
    }
}

namespace msclr.interop
{
    using CrtImplementationDetails;
    using NativeInterop;
    using std;
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Collects objects in _clean_up_list and disposes the disposable ones together when the
    /// context is disposed explicitly.
    /// </summary>
    internal class marshal_context : System.IDisposable
    {
        /// <summary>
        /// readonly fixes the list instance; its entries can still be added and removed.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        private void __cleanup()
        {
            // Walks from head to tail, so entries are disposed in the order they were added at the
            // end; entries that are not IDisposable, including null, are skipped.
            LinkedList<object>.Enumerator entries = _clean_up_list.GetEnumerator();
            while (entries.MoveNext()) {
                IDisposable disposable = entries.Current as IDisposable;
                if (disposable != null) {
                    disposable.Dispose();
                }
            }
        }

        public marshal_context()
        {
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Cleanup runs only on the explicit path, so entries are released only when Dispose is
            // called.
            if (disposing) {
                __cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

namespace NativeInterop
{
    using std;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Holds a parser handle, its module handle and an initialized flag, mirroring the state
    /// MovieExporterWrapper keeps for the exporter.
    /// </summary>
    public class MetadataParserWrapper
    {
        private bool m_bIsInitialized;
        private MetadataParserHandle m_pMetadataParser;
        unsafe private HINSTANCE__* m_hMetadataParserDll;
    }
}

namespace NativeInterop
{
    using System.Collections.Generic;

    /// <summary>Defines how a string must be encoded.</summary>
    public enum StringEncoding
    {

        /// <summary>Encode without CDATA</summary>
        NONE = 0,

        /// <summary>Encode with BASE64</summary>
        BASE64 = 1,

        /// <summary>Encode with CDATA</summary>
        CDATA = 2
    }
}

namespace NativeInterop
{
    using System.Collections.Generic;

    /// <summary>Define the quality of the rendering.</summary>
    public enum Quality
    {

        /// <summary>Reference quality</summary>
        Reference = 0,

        /// <summary>Draft quality</summary>
        Draft = 2,

        /// <summary>High quality</summary>
        High = 1
    }
}

namespace NativeInterop
{
    using System.Collections.Generic;

    /// <summary>Possible formats to export.</summary>
    public enum Format
    {
        /// <summary>
        /// Values are explicit, from 0 to 3, so a stored number keeps its meaning if members are
        /// reordered.
        /// </summary>
        JPEG = 0,

        MP4 = 1,

        FLV = 2,

        JSON = 3
    }
}

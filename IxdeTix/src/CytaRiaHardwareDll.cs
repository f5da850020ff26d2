/*
 * Declares managed signatures for functions exported by CytaRiaHardware.dll, all using the stdcall
 * calling convention. Boolean returns are marshalled as one-byte values rather than the default
 * four-byte Win32 BOOL, and arrays cross as raw pointers with an explicit count.
 */
using System.Runtime.InteropServices;

using System.Runtime.CompilerServices;

namespace IxdeTix
{
    public class CytaRiaHardwareDll
    {
        /// <summary>
        /// Native code calls this delegate using stdcall, and State arrives as a single byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SensorCallback(int value, [MarshalAs(UnmanagedType.U1)]bool State);

        /// <summary>
        /// The path is marshalled as a null-terminated ANSI string.
        /// </summary>
        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool InitHardware([MarshalAs(UnmanagedType.LPStr)]string path);

        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool InitMotors();

        /// <summary>
        /// LPArray passes only a pointer to each array's first element, so nCount is the only way
        /// the native side learns how many entries to read.
        /// </summary>
        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SetPosition([MarshalAs(UnmanagedType.LPArray)]int[] nDirections,
                                              [MarshalAs(UnmanagedType.LPArray)]double[] dValues, 
                                              int nCount, bool bWait);

        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SetSpeed([MarshalAs(UnmanagedType.LPArray)]int[] nDirections,
                                           [MarshalAs(UnmanagedType.LPArray)]double[] dValues, int nCount);

        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern uint GetSystemType();

        /// <summary>
        /// The marshalled function pointer stays valid only while the delegate is reachable from
        /// managed code, so callers must keep their own reference for as long as updates may
        /// arrive.
        /// </summary>
        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SubscribeToSensorUpdate([MarshalAs(UnmanagedType.FunctionPtr)]SensorCallback sensorCallback);

        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool SetLampState(int indicator, [MarshalAs(UnmanagedType.U1)]bool state);
        
        [DllImport("CytaRiaHardware.dll", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GetLampState(int indicator);
    }
}

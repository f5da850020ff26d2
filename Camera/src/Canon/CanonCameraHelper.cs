using System;
using System.Runtime.InteropServices;
using EDSDKLib;

namespace Camera.Canon
{
    /// <summary>
    /// Reads and writes the uint properties of a camera or a live-view image; each call answers
    /// whether the camera took it.
    /// </summary>
    internal static class CanonCameraHelper
    {
        public static bool GetPropertyValue(IntPtr inRef, uint propertyId, out uint value)
        {
            return EDSDK.EdsGetPropertyData(inRef, propertyId, 0, out value) == EDSDK.EDS_ERR_OK;
        }

        public static bool SetPropertyValue(IntPtr inRef, uint propertyId, uint value)
        {
            return EDSDK.EdsSetPropertyData(inRef, propertyId, 0, Marshal.SizeOf(typeof(uint)), value) == EDSDK.EDS_ERR_OK;
        }
    }

    internal static class Enumerations
    {
        /// <summary>
        /// Live-view autofocus modes.
        /// </summary>
        public enum Evf_AFMode : uint
        {
            FaceTracing = 2
        }
    }
}

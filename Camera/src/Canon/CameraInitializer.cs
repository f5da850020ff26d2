/*
 * Finds the first camera the Canon SDK lists, wraps it in a CanonRef, registers the three
 * caller-supplied event handlers on it, opens a session, writes a fixed vendor property and routes
 * captured images to the host computer. ConnectToCamera drives this sequence and stops at the
 * first failing step, returning false. Once the session is open, later failures close it before
 * returning. The handler properties need to be set before ConnectToCamera runs, because
 * SetEventHandlers passes whatever they hold at that moment.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EDSDKLib;

namespace Camera.Canon
{
    internal class CameraInitializer
    {
        public EDSDK.EdsStateEventHandler StateEventHandler { get; set; }

        public EDSDK.EdsObjectEventHandler ObjectEventHandler { get; set; }

        public EDSDK.EdsPropertyEventHandler PropertyEventHandler { get; set; }
        private const uint CANON_ADVANCED_MODE_PROPERTY = 0x01000000;
        private const int CANON_ADVANCED_MODE_PARAMETER = 0x000022E1;
        private const uint CANON_ADVANCED_MODE_VALUE = 0x00000c53;

        /// <summary>
        /// Returns the raw pointer of the camera at index 0 of the SDK list. On any failure it
        /// returns false and leaves cameraPtr as IntPtr.Zero.
        /// </summary>
        private bool GetCameraPtr(out IntPtr cameraPtr)
        {
            cameraPtr = IntPtr.Zero;

            IntPtr listRef;
            IntPtr childPtr;
            var err = EDSDK.EdsGetCameraList(out listRef);

            // The list wrapper is disposed when this block ends, including on the early returns,
            // so only the child pointer outlives it.
            using (var list = new CanonRef(listRef))
            {
                if (err != EDSDK.EDS_ERR_OK)
                {
                    return false;
                }

                Int32 count;
                err = EDSDK.EdsGetChildCount(list.Ref, out count);
                if (err != EDSDK.EDS_ERR_OK)
                {
                    return false;
                }
                    
                // A count of 0 means no camera is attached, and that is reported as failure
                // without tracing.
                if (count < 1)
                {
                    return false;
                }
                
                err = EDSDK.EdsGetChildAtIndex(list.Ref , 0 , out childPtr);
            }

            // If the SDK hands back a non-null child together with an error, that child is
            // released here before returning false.
            if (err != EDSDK.EDS_ERR_OK || childPtr == IntPtr.Zero)
            {
                Trace.TraceError("Error connecting camera");
                if (childPtr != IntPtr.Zero)
                {
                    EDSDK.EdsRelease(childPtr);
                }
                return false;
            }

            cameraPtr = childPtr;
            return true;
        }

        private bool InitializeCamera(CanonRef camera)
        {
            if (!SetEventHandlers(camera)) return false;

            return true;
        }

        public bool ConnectToCamera(out CanonRef cameraRef)
        {
            // The out parameter gets an empty wrapper first, so it is assigned even when no camera
            // is found.
            cameraRef = new CanonRef();
            IntPtr cameraPtr;
            if (!GetCameraPtr(out cameraPtr)) return false;
            cameraRef = new CanonRef(cameraPtr);


            if (!SetEventHandlers(cameraRef))
            {
                return false;
            }

            //open a session
            if (EDSDK.EdsOpenSession(cameraRef.Ref) != EDSDK.EDS_ERR_OK)
            {
                Trace.TraceError("Can't open camera session");
                return false;
            }
	        // The session has to be open before property writes. If this fixed property write
	        // fails, the session is closed again so the camera is not left half-initialized.
	        if(EDSDK.EdsSetPropertyData(cameraRef.Ref, CANON_ADVANCED_MODE_PROPERTY, CANON_ADVANCED_MODE_PARAMETER, Marshal.SizeOf(typeof(uint)), CANON_ADVANCED_MODE_VALUE) != EDSDK.EDS_ERR_OK)
	        {
                Trace.TraceError("Can't start canon magic");
                EDSDK.EdsCloseSession(cameraRef.Ref);
                return false;
	        }

            if (!SetSaveDevice(cameraRef))
            {
                EDSDK.EdsCloseSession(cameraRef.Ref);
                return false;
            }
            return true;
        }

        private static bool SetSaveDevice(CanonRef cameraRef)
        {
            // Saving to Host makes the camera deliver images to the computer rather than keep them
            // only on its card.
            uint settings = (uint)EDSDK.EdsSaveTo.Host;
            if (EDSDK.EdsSetPropertyData(cameraRef.Ref, EDSDK.PropID_SaveTo,
                                         0,
                                         Marshal.SizeOf(settings), settings) != EDSDK.EDS_ERR_OK)
            {
                Trace.TraceError("Can't set PC as save host");
                return false;
            }

            EDSDK.EdsDeviceInfo deviceInfo;
            if (EDSDK.EdsGetDeviceInfo(cameraRef.Ref, out deviceInfo) != EDSDK.EDS_ERR_OK)
            {
                Trace.TraceError("Can't get device type");
                return false;
            }
            // For any nonzero device subtype, the camera is told the host has room: int.MaxValue
            // free clusters of 0x1000 (4096) bytes each. The return code of this call does not
            // change the method's result.
            if (deviceInfo.DeviceSubType != 0)
            {
                EDSDK.EdsCapacity capacity = new EDSDK.EdsCapacity() { NumberOfFreeClusters = int.MaxValue, BytesPerSector = 0x1000, Reset = 1 };
                EDSDK.EdsSetCapacity(cameraRef.Ref, capacity);
            }

            return true;
        }

        private bool SetEventHandlers(CanonRef cameraRef)
        {
            // Each registration runs only if the one before it succeeded, so err holds the first
            // error and a single trace reports it. IntPtr.Zero is passed as the context for all
            // three.
            var err = EDSDK.EdsSetCameraStateEventHandler(cameraRef.Ref, EDSDK.StateEvent_All, StateEventHandler, IntPtr.Zero);

            if (err == EDSDK.EDS_ERR_OK)
            {
                err = EDSDK.EdsSetObjectEventHandler(cameraRef.Ref, EDSDK.ObjectEvent_All, ObjectEventHandler, IntPtr.Zero);
            }
            if (err == EDSDK.EDS_ERR_OK)
            {
                err = EDSDK.EdsSetPropertyEventHandler(cameraRef.Ref, EDSDK.PropertyEvent_All, PropertyEventHandler, IntPtr.Zero);
            }

            if (err != EDSDK.EDS_ERR_OK)
            {
                Trace.TraceError("Can't set camera events handlers");
                return false;
            }
            return true;
        }
    }
}

/*
 * Drives a camera's live view through the EDSDK library. It switches the live view output to the
 * PC, pulls JPEG frames, and keeps the sensor-space zoom window geometry reported with each frame.
 * That window is moved to focus, to set white balance or to capture tiles. A capture takes two
 * calls in order: PrepareLVShot starts live view, switches to the zoomed view and builds a list of
 * tile positions; MakeLiveViewShot then either hands out the current frame as a one-tile result,
 * or moves the zoom window over each tile and reports every frame through OnPartialImageStarted,
 * OnImagePartReceived and OnPartialImageReady. GetLiveViewJpegImage is the single fetch path and
 * refreshes the frame buffer and cached geometry that the other methods read. RotateImage180
 * mirrors coordinates between view or crop space and sensor space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EDSDKLib;
using System.Runtime.InteropServices;
using System.Windows;
using System.IO;
using System.Diagnostics;

namespace Camera.Canon
{
    /// <summary>
    /// LiveView = no HQ shot, simple low resolution LV
    /// LVShot=take shot with default UI
    /// LVZoom = take shot with full HQ resolution
    /// 
    /// When image is captured, it is sent to external ImageRecieved event
    /// </summary>
    class CanonLiveViewCamera : System.Waf.Foundation.Model
    {
        /// <summary>
        /// SDK camera reference. IntPtr.Zero makes LiveView, GetLiveViewJpegImage and
        /// MoveLiveViewZoomRectToPoint return false without calling the SDK.
        /// </summary>
        public IntPtr Camera { get; set; }

        const uint EXPOSURE_SIMULATION_PROPERTY = 0x01000513;

        /// <summary>
        /// Tile counts of the preview grid, 3 columns by 3 rows of zoom windows. PrepareLVShot and
        /// CalcRect use them to centre the grid on the sensor.
        /// </summary>
        const int PREVIEW_LV_WIDTH = 3;
        const int PREVIEW_LV_HEIGHT = 3;

        #region Public Event

        // brief Event of focus completion.
        public event EventHandler OnAutoFocusEnd;

        //brief Declaration of the event in case of starting full HQ capture.
        public event OnPartialImageStarted OnPartialImageStarted;

        //brief Declaration of the event in case of receiving the each divided image as an imege.
        public event OnImagePartReceived OnImagePartReceived;

        // brief Declaration of the event when the camera completed all capture.
        public event OnPartialImageReady OnPartialImageReady;

        // brief Declaration of the event defined to detect the exposure changing in the case of M/BULB mode
        public event OnExposureSwitchCandidate OnExposureSwitchCandidate;
        #endregion

        /// <summary>
        /// Raises change notification only on a real change, so a repeated LiveView call with the
        /// same flag is already a no-op before this point.
        /// </summary>
        private bool _isLiveViewActive;

        public bool IsLiveViewActive
        {
            get { return _isLiveViewActive; }
            set
            {
                if (_isLiveViewActive != value)
                {
                    _isLiveViewActive = value;
                    RaisePropertyChanged("IsLiveViewActive");
                }
            }
        }

        public LiveViewZoom LiveViewZoom
        {
            get;
            set;
        }

        /// <summary>
        /// Sensor coordinate system size and zoom window position from the last successful frame.
        /// GetLiveViewJpegImage resets both to null first, so they are null after any failed fetch
        /// and callers must check HasValue.
        /// </summary>
        private Size? _liveViewVirtualSize = null;
        private Rect? _liveViewZoomRectPos = null;
        Size _liveViewSize;
        /// <summary>
        /// Zoom Rect in view space (0..1,0..1)
        /// </summary>
        public Rect LiveViewZoomRect
        {
            get;
            private set;
        }

        public Size FullLVResolution
        {
            get;
            private set;
        }

        public bool RotateImage180
        {
            get;
            set;
        }

        /// <summary>
        /// Tiles built by PrepareLVShot, in column-major order. MakeLiveViewShot walks them
        /// forwards or backwards.
        /// </summary>
        List<AreaInfo> _areasToCapture;

        Int32Rect _cropRect;
        public Int32Rect CropRect
        {
            get { return _cropRect; }
            set
            {
                _cropRect = value; 
                // A negative X or Y turns cropping off, so a rect such as (-1,-1,0,0) means no
                // crop.
                if (_cropRect.X < 0 || _cropRect.Y < 0)
                    _isCropEnabled = false;
                else
                    _isCropEnabled = true;
                // Setting CropRect always clears stereo mode, so CropRect must be assigned before
                // RightCropRect, or the right crop is ignored.
                _isStereoCropEnabled = false;
            }
        }
        
        bool _isStereoCropEnabled;

        Int32Rect _rightCropRect;
        public Int32Rect RightCropRect
        {
            get { return _rightCropRect; }
            set 
            { 
                _rightCropRect = value;
                // Turns on stereo crop. PrepareLVShot then adds a second tile grid for this rect
                // after the one for CropRect.
                _isStereoCropEnabled = true;
            }
        }
        
        public CanonLiveViewCamera()
        {
            IsAdvancedModeSupported = false;    // T3i - false, 5D3 - true
            _isCropEnabled = false;
        }

        public event OnImageRecieved ImageRecieved;
        /// <summary>
        /// Start LiveView mode. 
        /// Parameter can be called with the same bStart parameter only once. Second dup call is ignored
        /// </summary>
        public bool LiveView(bool bStart, bool bPrepareImage = true)
        {
            // No camera means nothing to switch, so false is returned.
            if (Camera == IntPtr.Zero)
                return false;

            // A call with the state already in place succeeds without touching the camera.
            if (IsLiveViewActive == bStart)
                return true;

            uint err;

            uint outputDevice;
            // The output device is a bit mask. It is read first so that only the PC bit is changed
            // and any other output, such as the camera's own screen, keeps its state.
            err = EDSDK.EdsGetPropertyData(Camera, EDSDK.PropID_Evf_OutputDevice, 0, out outputDevice);
            if (err != EDSDK.EDS_ERR_OK)
                return false;

            // When stopping, DoEvfAf is sent with parameter 0. This is the same call
            // GetLiveViewJpegImage makes once a focus point reports focus.
            if (!bStart)
                EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand_DoEvfAf, 0);
            
            if (bStart)
                outputDevice |= EDSDK.EvfOutputDevice_PC;
            else
                outputDevice &= ~EDSDK.EvfOutputDevice_PC;

            // The size argument 4 is the byte size of the uint mask being written.
            err = EDSDK.EdsSetPropertyData(Camera, EDSDK.PropID_Evf_OutputDevice, 0, 4, outputDevice);
            if (err != EDSDK.EDS_ERR_OK)
                return false;

            IsLiveViewActive = bStart;

            // On stop, subscribers get a null LiveViewImage so they can clear their display, and
            // no frame is fetched.
            if (!bStart)
            {
                if (ImageRecieved != null)
                    ImageRecieved(null, ImageType.LiveViewImage);
                return true;
            }

            // With bPrepareImage false the caller gets control back at once, before the camera has
            // delivered any frame.
            if (!bPrepareImage)
                return true;

            // Waits for the first frame. The pre-decrement runs at most 99 attempts 50 ms apart,
            // roughly 5 seconds, and true is returned even if none succeeds.
            int cnt = 100;
            while (--cnt > 0)
            {
                if (GetLiveViewJpegImage(false))
                    break;
                else
                    System.Threading.Thread.Sleep(50); // the timeout of the system is about 20 seconds, if we will check overy 50 ms continuously, 
                                                       // the camera will be busy and will throw __URB_STATUS(AGAIN)
            }

            return true;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream so the seeking parser below can skip segments.
        /// </summary>
        public static Size GetJpegDimensions(byte[] bytes)
        {
            using (var memStream = new System.IO.MemoryStream(bytes))
            {
                return GetJpegDimensions(memStream);
            }
        }

        /// <summary>
        /// Reads two bytes high byte first and stores them reversed for BitConverter on a
        /// little-endian host. For example, bytes 0x01 0x2C become 300.
        /// </summary>
        static Int16 ReadBigEndianInt16(Stream fs)
        {
            byte[] bytes = new byte[2];
            for (int i = 0; i < 2; i++)
            {
                int ch = fs.ReadByte();
                bytes[1 - i] = (byte)ch;
            }
            return BitConverter.ToInt16(bytes, 0);
        }


        /// <summary>
        /// Walks JPEG segments from the start of the stream, so the stream must be positioned at
        /// byte 0 and be seekable.
        /// </summary>
        public static Size GetJpegDimensions(Stream fs)
        {
            // Without the 0xFF 0xD8 start-of-image marker the data is not treated as JPEG and
            // (0,0) is returned.
            if (fs.ReadByte() != 0xff || fs.ReadByte() != 0xd8)
            {
                return new Size(0, 0);
            }

            // Each segment starts with 0xFF and a marker byte, followed by a big-endian length
            // that counts its own two bytes.
            while (fs.ReadByte() == 0xFF)
            {
                int marker = fs.ReadByte();
                Int16 chunkLength = ReadBigEndianInt16(fs);
                // Marker 192 (0xC0) is the baseline start-of-frame segment. After its one
                // precision byte come height, then width.
                if (marker == 192)
                {
                    fs.ReadByte();
                    int height = ReadBigEndianInt16(fs);
                    int width = ReadBigEndianInt16(fs);
                    return new Size(width, height);
                }

                // Skips the segment body. The length already included the two length bytes just
                // read, hence the minus 2.
                fs.Position += chunkLength - 2;
            }
            // Reached when segments run out before a baseline frame header, for example with a
            // progressive JPEG, so the size is (0,0).
            return new Size(0, 0);
        }


        /// <summary>
        /// Fetch next LiveView image from the camera. 
        /// </summary>
        /// <returns></returns>
        private bool GetLiveViewJpegImage(bool in_bZoomRequired)
        {
            uint err;

            EDSDK.EdsFocusInfo focusInfo;
            EDSDK.EdsRect rectPos;
            EDSDK.EdsSize virtualSize;

            // Cleared up front so every early return below leaves no stale geometry from an
            // earlier frame.
            _liveViewVirtualSize = null;
            _liveViewZoomRectPos = null;

            if (Camera == IntPtr.Zero)
                return false;

            IntPtr outputStream;
            err = EDSDK.EdsCreateMemoryStream(0, out outputStream);
            // Both SDK objects are wrapped in CanonRef so they are released on every return path,
            // including the early ones.
            using (CanonRef pOutputStream = new CanonRef(outputStream))
            {
                if (err != EDSDK.EDS_ERR_OK)
                    return false;

                IntPtr evfImageRef;
                err = EDSDK.EdsCreateEvfImageRef(pOutputStream.Ref, out evfImageRef);
                using (CanonRef pEvfImageRef = new CanonRef(evfImageRef))
                {
                    if (err != EDSDK.EDS_ERR_OK)
                        return false;

                    Trace.TraceInformation("Evf download started ");

                    err = EDSDK.EdsDownloadEvfImage(Camera, pEvfImageRef.Ref);

                    int cnt = 0;
                    // While the camera reports the frame not ready, the download is retried up to
                    // 10 more times 20 ms apart.
                    while (err == EDSDK.EDS_ERR_OBJECT_NOTREADY && cnt++ < 10)
                    {
                        err = EDSDK.EdsDownloadEvfImage(Camera, pEvfImageRef.Ref);
                        System.Threading.Thread.Sleep(20);	// Recheck after a while if the image transfer is not ready.
                    }

                    if (err != EDSDK.EDS_ERR_OK)
                    {
                        Trace.TraceError("Camer Download evf image failed err=" + err);
                        return false;
                    }

                    ulong length;
                    err = EDSDK.EdsGetLength(pOutputStream.Ref, out length);
                    if (err != EDSDK.EDS_ERR_OK)
                        return false;

                    Trace.TraceInformation("Autofocus check started");
                    // For each focus point whose low four justFocus bits are set, DoEvfAf 0 is
                    // sent and OnAutoFocusEnd is raised, so the event can fire once per focused
                    // point in a single frame.
                    if ((err = EDSDK.EdsGetPropertyData<EDSDK.EdsFocusInfo>(Camera, EDSDK.PropID_Evf_FocusInfo, 0, out focusInfo)) == EDSDK.EDS_ERR_OK)
                    {
                        for (uint i = 0; i < focusInfo.pointNumber; i++)
                        {
                            // focusInfo[i].justFocus is a flag which shows the focus status.
                            if ((focusInfo.focusPoint[i].justFocus & 0xF) != 0)
                            {
                                EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand_DoEvfAf, 0);
                                if (OnAutoFocusEnd != null)
                                    OnAutoFocusEnd(this, null);
                            }
                        }
                    }

                    Trace.TraceInformation("LV properties collection started");
                    // Zoomed callers accept only frames whose zoom property equals EvfZoom_Full. A
                    // frame still at another zoom level counts as a failed fetch, which makes
                    // callers poll again.
                    if (in_bZoomRequired)
                    {
                        uint zoomVal;
                        if (!CanonCameraHelper.GetPropertyValue(pEvfImageRef.Ref, EDSDK.PropID_Evf_Zoom, out zoomVal) || zoomVal != EDSDK.EvfZoom_Full)
                            return false;
                    }

                    if ((err = EDSDK.EdsGetPropertyData<EDSDK.EdsRect>(pEvfImageRef.Ref, EDSDK.PropID_Evf_ZoomRect, 0, out rectPos)) != EDSDK.EDS_ERR_OK)
                        return false;

                    if ((err = EDSDK.EdsGetPropertyData<EDSDK.EdsSize>(pEvfImageRef.Ref, EDSDK.PropID_Evf_CoordinateSystem, 0, out virtualSize)) != EDSDK.EDS_ERR_OK)
                        return false;

                    // A zero-sized coordinate system cannot be normalised by UpdateZoomRect, so
                    // the frame is rejected and both cached values stay null.
                    if (virtualSize.width != 0 && virtualSize.height != 0)
                        _liveViewZoomRectPos = new Rect(rectPos.x, rectPos.y, rectPos.width, rectPos.height);
                    else
                        return false;

                    _liveViewVirtualSize = new Size(virtualSize.width, virtualSize.height);
                    // Runs only after both cached values are set, because UpdateZoomRect reads
                    // .Value on each.
                    UpdateZoomRect();
                    System.Diagnostics.Trace.TraceInformation("LV image marshaling started");

                    IntPtr imageDataPtr;
                    if ((err = EDSDK.EdsGetPointer(pOutputStream.Ref, out imageDataPtr)) != EDSDK.EDS_ERR_OK)
                        return false;

                    // A fresh array per frame, so earlier buffers handed to ImageRecieved or
                    // OnImagePartReceived are not overwritten by later fetches.
                    _jpegImageBuffer = new byte[length];
                    Marshal.Copy(imageDataPtr, _jpegImageBuffer, 0, (int)length);


                    // Same array reference, which WaitForExposureChange passes to
                    // OnExposureSwitchCandidate.
                    _lastCapturedImage = _jpegImageBuffer;

                    System.Diagnostics.Trace.TraceInformation("Get jpeg dimensions started");
                    // Pixel size is taken from the JPEG header, not from the SDK.
                    _liveViewSize = GetJpegDimensions(_jpegImageBuffer);
                }
            }
            return true;
        }

        public bool GetNextLiveViewFrame()
        {
            // When live view is off, subscribers get a null image and the call still reports
            // success.
            if (!IsLiveViewActive)
            {
                if (ImageRecieved != null)
                    ImageRecieved(null, ImageType.LiveViewImage);
                return true;
            }

            if (!GetLiveViewJpegImage(false))
                return false;

            // A fetched frame with no subscriber is reported as false.
            if (ImageRecieved == null)
                return false;
            
            if (IsLiveViewActive)
                ImageRecieved(_jpegImageBuffer, ImageType.LiveViewImage);
            else
                ImageRecieved(null, ImageType.LiveViewImage);
            

            return true;
        }

        /// <summary>
        /// Turns the sensor-space zoom window into fractions of the coordinate system. With a
        /// 6000x4000 system and window (1200,800,1200,800) this gives (0.2,0.2,0.2,0.2).
        /// </summary>
        private void UpdateZoomRect()
        {
            if (_liveViewVirtualSize.Value.Width == 0 || _liveViewVirtualSize.Value.Height == 0)
                return;
            FullLVResolution = new Size(_liveViewVirtualSize.Value.Width, _liveViewVirtualSize.Value.Height);
            LiveViewZoomRect = new Rect(
                    _liveViewZoomRectPos.Value.Left / _liveViewVirtualSize.Value.Width,
                    _liveViewZoomRectPos.Value.Top / _liveViewVirtualSize.Value.Height,
                    _liveViewZoomRectPos.Value.Width / _liveViewVirtualSize.Value.Width,
                    _liveViewZoomRectPos.Value.Height / _liveViewVirtualSize.Value.Height);
            // Mirrored about the centre: x = 1 - (1200+1200)/6000 = 0.6, y = 1 - (800+800)/4000 =
            // 0.6, with width and height unchanged.
            if (RotateImage180)
                LiveViewZoomRect = new Rect(
                        1 - (_liveViewZoomRectPos.Value.Left + _liveViewZoomRectPos.Value.Width) / _liveViewVirtualSize.Value.Width,
                        1 - (_liveViewZoomRectPos.Value.Top + _liveViewZoomRectPos.Value.Height) / _liveViewVirtualSize.Value.Height,
                        _liveViewZoomRectPos.Value.Width / _liveViewVirtualSize.Value.Width,
                        _liveViewZoomRectPos.Value.Height / _liveViewVirtualSize.Value.Height);
        }

        /// <summary>
        /// p is the wanted window centre as a 0..1 fraction of the view. It needs cached geometry
        /// from a successful fetch.
        /// </summary>
        public bool MoveLiveViewZoomRectToPoint(Point p)
        {
            if (Camera == IntPtr.Zero || !_liveViewVirtualSize.HasValue || !_liveViewZoomRectPos.HasValue)
                return false;
            // View coordinates are mirrored back into sensor orientation before conversion.
            if (RotateImage180)
                p = new Point(1 - p.X, 1 - p.Y);
            EDSDK.EdsPoint point;
            // Half the window size as a fraction. The centre is clamped by it so the whole window
            // stays on the sensor. With width 1200 of 6000, correctionX is 0.1, so p.X 0.05
            // becomes 0.1 and point.x becomes 0.1*6000-600 = 0.
            double correctionX = _liveViewZoomRectPos.Value.Width / 2 / _liveViewVirtualSize.Value.Width;
            double correctionY = _liveViewZoomRectPos.Value.Height / 2 / _liveViewVirtualSize.Value.Height;
            if (p.X - correctionX < 0) p.X = correctionX;
            if (p.Y - correctionY < 0) p.Y = correctionY;
            if (p.X + correctionX > 1) p.X = 1 - correctionX;
            if (p.Y + correctionY > 1) p.Y = 1 - correctionY;
            
            // Converts the centre to the window's top-left corner in sensor units.
            point.x = (int)(p.X * _liveViewVirtualSize.Value.Width - _liveViewZoomRectPos.Value.Width / 2);
            point.y = (int)(p.Y * _liveViewVirtualSize.Value.Height - _liveViewZoomRectPos.Value.Height / 2);
      
            // Odd coordinates are rounded up to even, for example 1201 becomes 1202.
            // MoveAndCheckLVZoom compares the returned position exactly and does not round its
            // inputs.
            if ((point.x & 0x01) == 0x01) point.x += 0x01;
            if ((point.y & 0x01) == 0x01) point.y += 0x01;

            if (EDSDK.EdsSetPropertyData(Camera, EDSDK.PropID_Evf_ZoomPosition, 0, Marshal.SizeOf(typeof(EDSDK.EdsPoint)), point) != EDSDK.EDS_ERR_OK)
                return false;
            return true;
        }

        public void Autofocus(Point p)
        {
            // At Fit zoom the window is first centred on the tapped point, and focusing is
            // abandoned if that move fails. At other zoom levels the window is left where it is.
            if (LiveViewZoom == LiveViewZoom.Fit && !MoveLiveViewZoomRectToPoint(p))
                return;
            if (!CanonCameraHelper.SetPropertyValue(Camera, EDSDK.PropID_Evf_AFMode, (uint)Enumerations.Evf_AFMode.FaceTracing))
                return;
            // Starts focusing with parameter 1, whereas LiveView and GetLiveViewJpegImage send the
            // same command with 0.
            EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand_DoEvfAf, 1);
        }

        public bool DoWBByPoint(Point in_WBPoint)
        {

            // These raw values are overwritten in both branches below, so only the scaled
            // coordinates reach the camera.
            EDSDK.EdsPoint point;
            point.x = (int)in_WBPoint.X;
            point.y = (int)in_WBPoint.Y;
            
            if (!_liveViewVirtualSize.HasValue)
                return false;
            
            if (RotateImage180)
            {
                in_WBPoint.Y = 1 - in_WBPoint.Y;
                in_WBPoint.X = 1 - in_WBPoint.X;
            }

            // At Fit zoom the point is relative to the whole sensor coordinate system. When
            // zoomed it is relative to the zoom window and offset by its top-left.
            if (LiveViewZoom == LiveViewZoom.Fit)
            {
                point.x = (int)(in_WBPoint.X * _liveViewVirtualSize.Value.Width);
                point.y = (int)(in_WBPoint.Y * _liveViewVirtualSize.Value.Height);
            }
            else
            {
                if (!_liveViewZoomRectPos.HasValue)
                    return false;
                point.x = (int)(in_WBPoint.X*_liveViewZoomRectPos.Value.Width + _liveViewZoomRectPos.Value.Left);
                point.y = (int)(in_WBPoint.Y * _liveViewZoomRectPos.Value.Height + _liveViewZoomRectPos.Value.Top);
            }

            // Packs x into the upper 16 bits and y into the lower 16, for example x=3000, y=2000
            // gives 0x0BB807D0. Each coordinate has to fit in 16 bits to stay in its half.
            uint pointU = (((uint)point.x) << 16) | (uint)point.y;
            if (EDSDK.EdsSendCommand(Camera, EDSDK.CameraCommand_DoClickWBEvf, (int)pointU) != EDSDK.EDS_ERR_OK)
                return false;
            return true;
        }

        public bool IsPreviewImage
        {
            get;
            set;
        }


        public bool IsAdvancedModeSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Moves the zoom window to (x,y) and polls zoomed frames until the camera reports it
        /// there. On success the last fetched frame in the buffer is the one at the new position.
        /// </summary>
        private bool MoveAndCheckLVZoom(int x, int y)
        {
            EDSDK.EdsPoint point;
            point.x = x;
            point.y = y;
            
            // The previous top-left, or (0,0) with no cached geometry, tells a move still pending
            // apart from one that landed elsewhere.
            EDSDK.EdsPoint pointOld;
            if (_liveViewZoomRectPos.HasValue)
            {
                pointOld.x = (int)_liveViewZoomRectPos.Value.X;
                pointOld.y = (int)_liveViewZoomRectPos.Value.Y;
            }
            else
            {
                pointOld.x = pointOld.y = 0;
            }

            if (EDSDK.EdsSetPropertyData(Camera, EDSDK.PropID_Evf_ZoomPosition, 0, Marshal.SizeOf(typeof(EDSDK.EdsPoint)), point) != EDSDK.EDS_ERR_OK)
                return false;
            // Counting from 120 down to 0 gives up to 121 polls. Only failed fetches sleep, 10 ms
            // each.
            int cnt = 120;
            while (--cnt >= 0)
            {
                if (!GetLiveViewJpegImage(true))
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                else
                {
                    // An exact match ends the wait. If both coordinates changed but not to the
                    // requested values, the camera placed the window somewhere else and the move
                    // fails. Otherwise the window is taken as not moved yet and polling continues.
                    if (_liveViewZoomRectPos.Value.X == point.x && _liveViewZoomRectPos.Value.Y == point.y)
                        break;
                    else if (_liveViewZoomRectPos.Value.X != pointOld.x && _liveViewZoomRectPos.Value.Y != pointOld.y)
                        return false;
                }
            }

            // After a break cnt is still 0 or more. Running out of polls leaves it at -1, which
            // gives false.
            return cnt >= 0;
        }

        public bool WaitForExposureChange()
        {
            DateTime now = DateTime.Now;
            // The first call passes the last frame with true as the reference frame. Later calls
            // pass false, and a true return from the handler ends the wait.
            if (OnExposureSwitchCandidate != null)   // invoke it with True value
                OnExposureSwitchCandidate(_lastCapturedImage, true);

            // Polls zoomed frames without sleeping for up to one second. The method returns true
            // whether or not the handler ever accepted a frame.
            while ((DateTime.Now - now).TotalMilliseconds < 1000)   // 1 seconds should be enough for very cheap cameras
            {
                if (GetLiveViewJpegImage(true) && OnExposureSwitchCandidate != null && OnExposureSwitchCandidate(_lastCapturedImage, false))
                    break;
            }
            Trace.TraceInformation("Exposure change time: " + (DateTime.Now - now).TotalMilliseconds);

            return true;
        }

        /// <summary>
        /// Requires PrepareLVShot first, which sets the zoom, _startX/_startY, the tile counts and
        /// _areasToCapture.
        /// </summary>
        public bool MakeLiveViewShot()
        {
            // Up to 99 zoomed fetch attempts 40 ms apart. cnt reaches 0 only if all of them
            // failed.
            int cnt = 100;
            while (--cnt > 0)
            {
                if (GetLiveViewJpegImage(true))
                    break;
                else
                    System.Threading.Thread.Sleep(40); // the timeout of the system is about 20 seconds, if we will check overy 50 ms continuously, 
                                                       // the camera will be busy and will throw __URB_STATUS(AGAIN)

            }

            if (cnt == 0 || _jpegImageBuffer == null || _jpegImageBuffer.Length == 0)
                return false;

            if (!_liveViewVirtualSize.HasValue || !_liveViewZoomRectPos.HasValue)
                return false;
            _fullResolutionX = (int)_liveViewVirtualSize.Value.Width;
            _fullResolutionY = (int)_liveViewVirtualSize.Value.Height;

            _cropXOffset = (int)_liveViewZoomRectPos.Value.X;
            _cropYOffset = (int)_liveViewZoomRectPos.Value.Y;

            EDSDK.EdsSize LV_SIZE;
            LV_SIZE.width = (int)_liveViewZoomRectPos.Value.Size.Width;
            LV_SIZE.height = (int)_liveViewZoomRectPos.Value.Size.Height;
            // _lvWidth + _lvHeight is 2 for a single 1x1 tile, so anything larger is a multi-tile
            // grid. That case uses a fixed 1140x756 tile size instead of the reported window size.
            if (Is750 && _lvWidth + _lvHeight > 2)
            {
                LV_SIZE.width = 1140;
                LV_SIZE.height = 756;
            }
            int tilesWidth = LV_SIZE.width;
            int tilesHeight = LV_SIZE.height;
            bool isAutomaticMosaicingMode = false;
            EDSDK.EdsPoint startPoint;
            
            startPoint.x = _startX;
            startPoint.y = _startY;

            // Without a crop, or for a preview, the grid is always the 3x3 preview grid.
            if (!_isCropEnabled || IsPreviewImage)
            {
                _lvWidth = PREVIEW_LV_WIDTH;
                _lvHeight = PREVIEW_LV_HEIGHT;
            } 

            // Only with advanced mode and more than one tile does the shot become a mosaic, which
            // is the reported tile size times the tile counts.
            if (IsAdvancedModeSupported && _lvWidth + _lvHeight > 2)
            {
                tilesWidth *= _lvWidth;
                tilesHeight *= _lvHeight;
                isAutomaticMosaicingMode = true;
            }

            // correct start coordinates as they are in jpeg space, not camera sensor space
            _cropXOffset = startPoint.x;
            _cropYOffset = startPoint.y;
            // Mirrors the grid origin inside the sensor system. With width 6000, start 1200 and
            // mosaic width 3600 it becomes 6000-(1200+3600) = 1200.
            if (RotateImage180)
            {
                _cropXOffset = (int)_liveViewVirtualSize.Value.Width - (_cropXOffset + tilesWidth);
                _cropYOffset = (int)_liveViewVirtualSize.Value.Height - (_cropYOffset + tilesHeight);
            }

            // Single-frame result: a 1x1 grid, the current buffer at offset (0,0) with -1,-1 as
            // size, then the ready event.
            if (!isAutomaticMosaicingMode)
            {
                if (OnPartialImageStarted != null)
                    OnPartialImageStarted(1,1);
                if (OnImagePartReceived != null)
                    OnImagePartReceived(_jpegImageBuffer, 0, 0, -1,-1);
                // The second rect always carries the grid origin and the full sensor resolution.
                // The first is the crop inside the frame, or null without cropping or advanced
                // mode.
                if (OnPartialImageReady != null)
                    if (!_isCropEnabled || !IsAdvancedModeSupported)
                        OnPartialImageReady(null, new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
                    else
                    {
                        int left, top, right, bottom;

                        // When rotated, the crop is measured from the far edge of the frame. With
                        // width 1140, delta 20 and crop width 500: right = 1140-1-20 = 1119, left
                        // = 1119-499 = 620, and the origin shifts by 620.
                        if (RotateImage180)
                        {
                            right = (_lvWidth + _lvHeight == 2 ? LV_SIZE.width : PREVIEW_LV_WIDTH * LV_SIZE.width) - 1 - (int)_delta.X;
                            left = right - (CropRect.Width - 1);
                            _cropXOffset += left;
                        }
                        else
                        {
                            left = (int)_delta.X;
                            right = (int)_delta.X + CropRect.Width - 1;
                        }

                        if (RotateImage180)
                        {
                            bottom = (_lvWidth + _lvHeight == 2 ? LV_SIZE.height : PREVIEW_LV_HEIGHT * LV_SIZE.height) - 1 - (int)_delta.Y;
                            top = bottom - (CropRect.Height - 1);
                            _cropYOffset += top;
                        }
                        else
                        {
                            top = (int)_delta.Y;
                            bottom = (int)_delta.Y + CropRect.Height - 1;
                        }

                        OnPartialImageReady(new Int32Rect(left, top, right - left + 1, bottom - top + 1), new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
                    }
                return true;
            }

            // Mosaic result: announces the tile grid as columns by rows.
            if (OnPartialImageStarted != null)
            {
                OnPartialImageStarted(_lvWidth, _lvHeight);
            }

            // Once first time we move 0, 1,2...n
            // Next time we move n-1,n-2..0
            int iAreaToCapture = _isForwardLVRect ? 0 : _areasToCapture.Count-1;

            // The camera already sits on the first tile of this pass, set by PrepareLVShot or by
            // the previous pass, so that frame is sent without moving.
            if (OnImagePartReceived != null)
            {
                if (Is750)
                    OnImagePartReceived(_jpegImageBuffer, _areasToCapture[iAreaToCapture].OffsetX, _areasToCapture[iAreaToCapture].OffsetY, 1140, 756);
                else
                    OnImagePartReceived(_jpegImageBuffer, _areasToCapture[iAreaToCapture].OffsetX, _areasToCapture[iAreaToCapture].OffsetY, -1, -1);
            }

            // Moves to each remaining tile in pass order. Any failed move aborts the shot before
            // OnPartialImageReady is raised.
            for (int i = 1; i < _areasToCapture.Count; ++i)
            {
                int i2 = i;
                if (!_isForwardLVRect)
                    i2 = _areasToCapture.Count - i - 1;

                if (!MoveAndCheckLVZoom(_areasToCapture[i2].StartX, _areasToCapture[i2].StartY))
                    return false;

                if (OnImagePartReceived != null)
                {

                    if (Is750)
                        OnImagePartReceived(_jpegImageBuffer, _areasToCapture[i2].OffsetX, _areasToCapture[i2].OffsetY, 1140, 756);
                    else
                        OnImagePartReceived(_jpegImageBuffer, _areasToCapture[i2].OffsetX, _areasToCapture[i2].OffsetY, -1, -1);
                }
            }
            // Flips direction so a repeated shot without PrepareLVShot walks back from the tile it
            // ended on. PrepareLVShot resets the direction to forward.
            _isForwardLVRect = !_isForwardLVRect;

            if (OnPartialImageReady != null)
            {
                if (!_isCropEnabled)
                    OnPartialImageReady(null, new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
                else
                {
                    // The sub-tile offset from CalcRect is added to the origin before the crop
                    // rect is built.
                    _cropXOffset += (int)_delta.X;
                    _cropYOffset += (int)_delta.Y;

                    int left, top, right, bottom;
                    // Same far-edge measuring as the single-frame case, but over _lvWidth or
                    // _lvHeight tiles instead of the preview count.
                    if (RotateImage180)
                    {
                        right = (_lvWidth + _lvHeight == 2 ? LV_SIZE.width : _lvWidth * LV_SIZE.width) - 1 - (int)_delta.X;
                        left = right - (CropRect.Width - 1);
                        _cropXOffset += left;
                    }
                    else
                    {
                        left = (int)_delta.X;
                        right = CropRect.Width - 1 + (int)_delta.X;
                    }
                    if (RotateImage180)
                    {
                        bottom = (_lvWidth + _lvHeight == 2 ? LV_SIZE.height : _lvHeight * LV_SIZE.height) - 1 - (int)_delta.Y;
                        top = bottom - (CropRect.Height - 1);
                        _cropYOffset += top;
                    }
                    else
                    {
                        top = (int)_delta.Y;
                        bottom = CropRect.Height - 1 + (int)_delta.Y;
                    }

                    OnPartialImageReady(new Int32Rect(left, top, right - left + 1, bottom - top + 1), new Int32Rect(_cropXOffset, _cropYOffset, _fullResolutionX, _fullResolutionY));
                }
            }

            return true;
        }

        public bool Is750
        {
            get;
            set;
        }
        /// <summary>
        /// Grid state shared between PrepareLVShot and MakeLiveViewShot: the sensor size, the crop
        /// origin, the first tile's camera position, and the tile counts as columns and rows.
        /// </summary>
        int _fullResolutionX, _fullResolutionY, _cropXOffset, _cropYOffset, _startX, _startY, _lvWidth, _lvHeight;
        byte[] _jpegImageBuffer;
        byte[] _lastCapturedImage;
        bool _isCropEnabled;

        /// <summary>
        /// True when tiles are visited from first to last in the list.
        /// </summary>
        bool _isForwardLVRect;
        /// <summary>
        /// Remainder between the crop start and its snapped tile position, from CalcRect. It is
        /// (0,0) unless Is750.
        /// </summary>
        Point _delta;

        public bool PrepareLVShot()
        {
            // Live view start is not checked here. The fetch loop below decides success.
            LiveView(true, true);

            _isForwardLVRect = true;
            int cnt = 100;
            // Up to 99 plain fetches 100 ms apart, about 10 seconds, before the zoom is changed.
            while (--cnt > 0)
            {
                if (GetLiveViewJpegImage(false))
                    break;
                else
                    System.Threading.Thread.Sleep(100); // the timeout of the system is about 20 seconds, if we will check overy 50 ms continuously, 
                                                     // the camera will be busy and will throw __URB_STATUS(AGAIN)
            }
            if (cnt == 0)
                return false;
            // Switches to the zoom level that GetLiveViewJpegImage(true) requires, then waits the
            // same way for a zoomed frame.
            CanonCameraHelper.SetPropertyValue(Camera, EDSDK.PropID_Evf_Zoom, (int)EDSDK.EvfZoom_Full);

            cnt = 100;
            while (--cnt > 0)
            {
                if (GetLiveViewJpegImage(true))
                    break;
                else
                    System.Threading.Thread.Sleep(100); // the timeout of the system is about 20 seconds, if we will check overy 50 ms continuously, 
                                                     // the camera will be busy and will throw __URB_STATUS(AGAIN)

            }
            if (cnt == 0)
                return false;

            if (IsPreviewImage || !_isCropEnabled)
            {
                if (IsAdvancedModeSupported)
                {
                    // Centres the 3x3 grid on the sensor. With width 6000 and tile width 1200:
                    // 3000 - 3*1200/2 = 1200.
                    _startX = (int)(_liveViewVirtualSize.Value.Width / 2 - PREVIEW_LV_WIDTH * _liveViewZoomRectPos.Value.Width / 2);
                    _startY = (int)(_liveViewVirtualSize.Value.Height / 2 - PREVIEW_LV_HEIGHT * _liveViewZoomRectPos.Value.Height / 2);
                    if (Is750)
                    {
                        _startX = 1260;
                        _startY = 760;
                    }

                    _lvWidth = PREVIEW_LV_WIDTH;
                    _lvHeight = PREVIEW_LV_HEIGHT;

                    if (!MoveAndCheckLVZoom(_startX, _startY))
                        return false;
                }
            }

            // Rebuilt on every call, so tiles from an earlier preparation never carry over.
            _areasToCapture = new List<AreaInfo>();
            // The crop path turns CropRect into a snapped start, tile counts and a remainder, then
            // moves the camera to the first tile.
            if (!IsPreviewImage && IsAdvancedModeSupported && _isCropEnabled)
            {
                Point startPoint;
                Size size;
                Point offsetMicro;
                if (!CalcRect(CropRect, out startPoint, out size, out offsetMicro))
                    return false;

                _startX = (int)startPoint.X;
                _startY = (int)startPoint.Y;
                _lvWidth = (int)size.Width;
                _lvHeight = (int)size.Height;

                AddCaptureAreas(startPoint, size, offsetMicro);

                _delta = offsetMicro;


                // Stereo adds the right crop's tile counts to the totals and appends its tiles.
                // _delta ends up holding the right crop's remainder.
                if (_isStereoCropEnabled)
                {
                    if (!CalcRect(RightCropRect, out startPoint, out size, out offsetMicro))
                        return false;
                    _lvWidth += (int)size.Width;
                    _lvHeight += (int)size.Height;
                    AddCaptureAreas(startPoint, size, offsetMicro);
                    _delta = offsetMicro;
                }

                if (!MoveAndCheckLVZoom(_startX, _startY))
                    return false;
            }
            else
            {
                // Without a crop, the tiles form the grid from the current start and counts with
                // no remainder.
                AddCaptureAreas(new Point(_startX,_startY), new Size(_lvWidth,_lvHeight), new Point(0,0));
            }
            return true;
        }

        /// <summary>
        /// Maps a crop rect given in preview-mosaic pixels to the camera position of its first
        /// tile, the tile counts needed to cover it, and a sub-tile remainder. It needs cached
        /// geometry from a successful fetch.
        /// </summary>
        bool CalcRect(Int32Rect rect, out Point startPoint, out Size size, out Point offset)
        {
            startPoint = new Point();
            size = new Size();
            offset = new Point(0, 0);

            int left, right, top, bottom;
            left = rect.X;
            right = rect.X + rect.Width - 1;
            top = rect.Y;
            bottom = rect.Y + rect.Height - 1;

            // Ceiling division by the window size. A 2500-wide crop with 1200-wide tiles gives
            // (2500+1199)/1200 = 3.08, truncated to 3.
            size.Width = (int)((rect.Width + _liveViewZoomRectPos.Value.Width - 1) / _liveViewZoomRectPos.Value.Width);
            size.Height = (int)((rect.Height + _liveViewZoomRectPos.Value.Height - 1) / _liveViewZoomRectPos.Value.Height);

            // Integer ceiling division with fixed 1140x756 tiles. A 2000-wide crop gives 3139/1140
            // = 2.
            if (Is750)
            {
                size.Width = (rect.Width + 1140 - 1) / 1140;
                size.Height = (rect.Height + 756 - 1) / 756;
            }

            startPoint.X = left;
            startPoint.Y = top;

            // If we rotate by 180 degree... Max (width-1) = 3x tile size (3420), current right is left+2*tileSize-1...
            if (RotateImage180)
            {
                // Rotated crops are mirrored inside the preview mosaic, measured from its far
                // edge.
                if (Is750)
                {
                    startPoint.X = (int)(1260 + (3420 - right - 1));
                    startPoint.Y = (int)(760 + (2268 - bottom - 1));
                }
                else
                {
                    startPoint.X = (int)(PREVIEW_LV_WIDTH * _liveViewZoomRectPos.Value.Width - right - 1);
                    startPoint.Y = (int)(PREVIEW_LV_HEIGHT * _liveViewZoomRectPos.Value.Height - bottom - 1);
                }
            }

            // Shifts from mosaic space to sensor space by the centred grid origin computed the
            // same way as in PrepareLVShot.
            if (!Is750)
            {
                startPoint.X += (int)(_liveViewVirtualSize.Value.Width / 2 - PREVIEW_LV_WIDTH * _liveViewZoomRectPos.Value.Width / 2);
                startPoint.Y += (int)(_liveViewVirtualSize.Value.Height / 2 - PREVIEW_LV_HEIGHT * _liveViewZoomRectPos.Value.Height / 2);
            }
            else
            {
                startPoint.X += 1260;
                startPoint.Y += 760;
            }

            if (Is750)
            {
                // Snaps the start back onto a 76 by 84 grid anchored at (348,424) and keeps the
                // remainder. X 1760 gives (1760-348)%76 = 44, so X becomes 1716 with offset 44.
                double d1 = (startPoint.X - 348) % 76;
                double d2 = (startPoint.Y - 424) % 84;

                startPoint.X = startPoint.X - d1;
                startPoint.Y = startPoint.Y - d2;

                offset = new Point(d1, d2);

                // If the snapped start leaves too little tile width, a column is added. A single
                // tile allows 1200 instead of 1140. For example, 2 tiles give 2280, minus 44 is
                // 2236, which covers a 2000-wide crop.
                int maxWidth = Math.Abs(size.Width - 1) < 1 ? 1200 : ((int)size.Width) * 1140;
                int maxHeight = Math.Abs(size.Height - 1) < 1 ? 800 : ((int)size.Height) * 756;

                if (maxWidth - d1 < rect.Width)
                    size.Width += 1;

                if (maxHeight - d2 < rect.Height)
                    size.Height += 1;
            }

            // Rounds odd starts up to even, matching MoveLiveViewZoomRectToPoint.
            if (startPoint.X % 2 == 1) startPoint.X += 1;
            if (startPoint.Y % 2 == 1) startPoint.Y += 1;

            return true;
        }

        /// <summary>
        /// Appends one tile per grid cell, columns outer and rows inner. A 2x2 grid gives cells
        /// (0,0),(0,1),(1,0),(1,1). Each tile holds a camera position and its pixel offset in the
        /// mosaic, which restarts at 0 for each call.
        /// </summary>
        bool AddCaptureAreas(Point startPoint, Size size, Point offset)
        {
            int width = (int)(_liveViewZoomRectPos.Value.Width);
            int height = (int)(_liveViewZoomRectPos.Value.Height);

            if (Is750)
            {
                width = 1140;
                height = 756;
            }

            for (int j = 0; j < size.Width; j++)
            {
                for (int i = 0; i < size.Height; i++)
                {
                    _areasToCapture.Add(new AreaInfo { StartX = (int)(startPoint.X + j * width), StartY = (int)(startPoint.Y + i * height), OffsetX = j * width, OffsetY = i * height });
                }
            }
            return true;
        }

        /// <summary>
        /// One tile: where to move the zoom window in sensor units, and where its frame goes in the
        /// assembled mosaic.
        /// </summary>
        class AreaInfo
        {
            public int StartX
            {
                get;
                set;
            }
            public int StartY
            {
                get;
                set;
            }
            public int OffsetX
            {
                get;
                set;
            }
            public int OffsetY
            {
                get;
                set;
            }
        }
    }

    /// <summary>
    /// Owns one SDK reference and releases it once. Dispose zeroes Ref, so a second Dispose or the
    /// finalizer does nothing further.
    /// </summary>
    class CanonRef : IDisposable
    {
        public IntPtr Ref
        {
            get;
            private set;
        }

        public CanonRef()
        {
            Ref = IntPtr.Zero;
        }

        public CanonRef(IntPtr ptr)
        {
            Ref = ptr;
        }

        /// <summary>
        /// Lets the wrapper be passed wherever an IntPtr is expected without reading Ref.
        /// </summary>
        public static implicit operator IntPtr(CanonRef r)
        {
            return r.Ref;
        }

        public void Dispose()
        {
            if(Ref != IntPtr.Zero)                    
                EDSDK.EdsRelease(Ref);
            Ref = IntPtr.Zero;
        }

        /// <summary>
        /// A reference that was never disposed is released on the finalizer thread instead.
        /// </summary>
        ~CanonRef()
        {
            Dispose();
        }
    }
}

/*
 * Tests the connection, live-view, mosaic and converter code against the SDK's simulated camera,
 * without the camera model around them. xUnit builds a new instance for each test, so the
 * constructor gives every test a freshly connected camera, and Dispose releases it. The
 * constructor re-plugs the simulated camera and connects through CameraInitializer with handlers
 * that accept every event. Each test then drives a CanonLiveViewCamera or a CanonValuesConverter
 * directly and checks the camera's properties or the raised events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using Camera;
using Camera.Canon;
using EDSDKLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts on a freshly plugged-in simulated camera, connected as the camera model
    /// connects it.
    /// </summary>
    public class CameraTests : IDisposable
    {
        private readonly CameraInitializer _initializer;
        private readonly CanonRef _camera;
        private readonly CanonLiveViewCamera _liveView;

        public CameraTests()
        {
            EDSDK.EdsInitializeSDK();
            // Setting the flag false then true plugs the camera in again for each test.
            EDSDK.SimulatedCameraConnected = false;
            EDSDK.SimulatedCameraConnected = true;
            _initializer = new CameraInitializer
            {
                StateEventHandler = (e, p, c) => EDSDK.EDS_ERR_OK,
                ObjectEventHandler = (e, r, c) => EDSDK.EDS_ERR_OK,
                PropertyEventHandler = (e, p, a, c) => EDSDK.EDS_ERR_OK
            };
            // Fails every test at once if the simulated camera cannot connect.
            Assert.True(_initializer.ConnectToCamera(out _camera));
            _liveView = new CanonLiveViewCamera { Camera = _camera.Ref };
        }

        public void Dispose()
        {
            _camera.Dispose();
        }

        /// <summary>
        /// Fails the test if the property cannot be read.
        /// </summary>
        private uint Property(uint id)
        {
            uint value;
            Assert.Equal(EDSDK.EDS_ERR_OK, EDSDK.EdsGetPropertyData(_camera.Ref, id, 0, out value));
            return value;
        }

        private EDSDK.EdsPoint ZoomPosition()
        {
            EDSDK.EdsPoint point;
            Assert.Equal(EDSDK.EDS_ERR_OK, EDSDK.EdsGetPropertyData(_camera.Ref, EDSDK.PropID_Evf_ZoomPosition, 0, out point));
            return point;
        }

        [Fact]
        public void ConnectOpensTheSessionAndSavesToTheHost()
        {
            // Connecting points picture transfers at the host.
            Assert.Equal((uint)EDSDK.EdsSaveTo.Host, Property(EDSDK.PropID_SaveTo));
        }

        [Fact]
        public void ConnectFailsWithNoCamera()
        {
            EDSDK.SimulatedCameraConnected = false;
            CanonRef camera;
            Assert.False(_initializer.ConnectToCamera(out camera));
            // A failed connection still returns a reference, with a zero handle.
            Assert.Equal(IntPtr.Zero, camera.Ref);
        }

        [Fact]
        public void LiveViewHandsFramesOfTheZoomWindowsSize()
        {
            var frames = new List<byte[]>();
            _liveView.ImageRecieved += (buffer, type) => frames.Add(buffer);

            Assert.True(_liveView.LiveView(true));
            Assert.NotEqual(0u, Property(EDSDK.PropID_Evf_OutputDevice) & EDSDK.EvfOutputDevice_PC);
            Assert.Equal(new Size(3000, 2000), _liveView.FullLVResolution);

            Assert.True(_liveView.GetNextLiveViewFrame());
            EDSDK.EdsRect window;
            EDSDK.EdsGetPropertyData(_camera.Ref, EDSDK.PropID_Evf_ZoomRect, 0, out window);
            // Each frame's JPEG has exactly the size of the camera's zoom window.
            Assert.Equal(new Size(window.width, window.height), CanonLiveViewCamera.GetJpegDimensions(frames[0]));
            // The window is reported as fractions of the 3000 by 2000 full resolution.
            Assert.Equal(new Rect(window.x / 3000.0, window.y / 2000.0, window.width / 3000.0, window.height / 2000.0), _liveView.LiveViewZoomRect);

            Assert.True(_liveView.LiveView(false));
            // Stopping live view hands the last subscriber a null frame.
            Assert.Null(frames[frames.Count - 1]);
            Assert.Equal(0u, Property(EDSDK.PropID_Evf_OutputDevice) & EDSDK.EvfOutputDevice_PC);
        }

        private class Mosaic
        {
            public Tuple<int, int> Started;
            public readonly List<Point> Parts = new List<Point>();
            public Int32Rect? Adjusted;
            public Int32Rect Crop;
        }

        private Mosaic Shoot()
        {
            var mosaic = new Mosaic();
            // Forced on so the mosaic path runs whatever the simulated camera offers.
            _liveView.IsAdvancedModeSupported = true;
            _liveView.OnPartialImageStarted += (h, v) => mosaic.Started = Tuple.Create(h, v);
            _liveView.OnImagePartReceived += (buffer, x, y, w, h) => mosaic.Parts.Add(new Point(x, y));
            _liveView.OnPartialImageReady += (adjusted, crop) => { mosaic.Adjusted = adjusted; mosaic.Crop = crop; };
            Assert.True(_liveView.PrepareLVShot());
            Assert.True(_liveView.MakeLiveViewShot());
            return mosaic;
        }

        [Fact]
        public void PreviewMosaicIsNineTilesAroundTheSensorCentre()
        {
            _liveView.IsPreviewImage = true;
            var mosaic = Shoot();

            Assert.Equal(Tuple.Create(3, 3), mosaic.Started);
            var expected = new List<Point>();
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 3; y++)
                    expected.Add(new Point(x * 600, y * 400));
            // Tiles are reported column by column, 600 apart in x and 400 apart in y.
            Assert.Equal(expected, mosaic.Parts);
            Assert.Null(mosaic.Adjusted);
            Assert.Equal(new Int32Rect(600, 400, 3000, 2000), mosaic.Crop);
        }

        [Fact]
        public void CroppedMosaicReportsTheCropInsideIt()
        {
            _liveView.CropRect = new Int32Rect(100, 50, 1000, 500);
            var mosaic = Shoot();

            Assert.Equal(Tuple.Create(2, 2), mosaic.Started);
            Assert.Equal(new[] { new Point(0, 0), new Point(0, 400), new Point(600, 0), new Point(600, 400) }, mosaic.Parts);
            Assert.Equal(new Int32Rect(0, 0, 1000, 500), mosaic.Adjusted);
            // 700 and 450 are the preview mosaic's 600 and 400 shifted by this crop's origin.
            Assert.Equal(new Int32Rect(700, 450, 3000, 2000), mosaic.Crop);
        }

        [Fact]
        public void RotatedCroppedMosaicMirrorsTheTilesAndKeepsTheCrop()
        {
            _liveView.RotateImage180 = true;
            _liveView.CropRect = new Int32Rect(100, 50, 1000, 500);
            var mosaic = Shoot();

            Assert.Equal(Tuple.Create(2, 2), mosaic.Started);
            // With rotation the window starts at this position instead, and the crop inside the
            // mosaic moves to 200, 300.
            Assert.Equal(new EDSDK.EdsPoint { x = 1900, y = 1450 }, ZoomPosition());
            Assert.Equal(new Int32Rect(200, 300, 1000, 500), mosaic.Adjusted);
            Assert.Equal(new Int32Rect(700, 450, 3000, 2000), mosaic.Crop);
        }

        [Fact]
        public void StereoCropOnThe750LayoutAddsATileWhenTheRightCropOverrunsItsTiles()
        {
            _liveView.Is750 = true;
            _liveView.CropRect = new Int32Rect(0, 0, 100, 100);
            _liveView.RightCropRect = new Int32Rect(70, 0, 1140, 100);
            var mosaic = Shoot();

            Assert.Equal(Tuple.Create(3, 2), mosaic.Started);
            // Three tiles in a 3 by 2 layout: two at the origin and one at 1140.
            Assert.Equal(new[] { new Point(0, 0), new Point(0, 0), new Point(1140, 0) }, mosaic.Parts);
        }

        [Fact]
        public void ZoomWindowMovesToAnEvenPointAndStaysInsideTheSensor()
        {
            // Moving the zoom window fails while live view is off.
            Assert.False(_liveView.MoveLiveViewZoomRectToPoint(new Point(0.5, 0.5)));
            Assert.True(_liveView.LiveView(true));

            Assert.True(_liveView.MoveLiveViewZoomRectToPoint(new Point(0.2337, 0.5)));
            Assert.Equal(new EDSDK.EdsPoint { x = 402, y = 800 }, ZoomPosition());
            Assert.True(_liveView.MoveLiveViewZoomRectToPoint(new Point(-1, 2)));
            // Points outside 0 to 1 are clamped, so the window stays on the sensor.
            Assert.Equal(new EDSDK.EdsPoint { x = 0, y = 1600 }, ZoomPosition());
        }

        [Fact]
        public void WhiteBalanceClickPacksXAndYIntoTheCommand()
        {
            // A white-balance click is refused while live view is off.
            Assert.False(_liveView.DoWBByPoint(new Point(0.9, 0.1)));
            Assert.True(_liveView.LiveView(true));

            // x 2700 and y 200: swapped, y would fall outside the sensor and the camera refuses.
            Assert.True(_liveView.DoWBByPoint(new Point(0.9, 0.1)));
            // The simulated camera switches white balance to 6 once the click is accepted.
            Assert.Equal(6u, Property(EDSDK.PropID_WhiteBalance));
        }

        [Fact]
        public void AutofocusMovesTheWindowFocusesAndEndsOnTheNextFrame()
        {
            int ended = 0;
            _liveView.OnAutoFocusEnd += (s, e) => ended++;
            _liveView.ImageRecieved += (buffer, type) => { };
            Assert.True(_liveView.LiveView(true));

            _liveView.Autofocus(new Point(0.5, 0.5));
            // Autofocus moves the zoom window to the clicked point and switches the AF mode before
            // focusing.
            Assert.Equal(new EDSDK.EdsPoint { x = 1200, y = 800 }, ZoomPosition());
            Assert.Equal((uint)Enumerations.Evf_AFMode.FaceTracing, Property(EDSDK.PropID_Evf_AFMode));

            Assert.True(_liveView.GetNextLiveViewFrame());
            Assert.Equal(1, ended);
            Assert.True(_liveView.GetNextLiveViewFrame());
            // The end of focusing is reported once, on the first frame after it, and not on later
            // frames.
            Assert.Equal(1, ended);
        }

        [Fact]
        public void ExposureWaitAsksFirstWithTrueAndEndsWhenTheHandlerAnswersTrue()
        {
            var calls = new List<bool>();
            // Answers false to the first frame and true to the next, so the wait ends on the
            // second call.
            _liveView.OnExposureSwitchCandidate += (buffer, isFirst) => { calls.Add(isFirst); return !isFirst; };
            Assert.True(_liveView.LiveView(true));
            // The wait is tested with the camera at its full zoom.
            Assert.True(CanonCameraHelper.SetPropertyValue(_camera.Ref, EDSDK.PropID_Evf_Zoom, EDSDK.EvfZoom_Full));

            var watch = Stopwatch.StartNew();
            Assert.True(_liveView.WaitForExposureChange());
            Assert.Equal(new[] { true, false }, calls);
            // Both frames have to arrive well within a second.
            Assert.True(watch.ElapsedMilliseconds < 900);
        }

        [Fact]
        public void ConverterLabelsCodesAndDriveSteps()
        {
            var converter = new CanonValuesConverter();
            Assert.Equal("1/60", converter.GetStringValue(EDSDK.PropID_Tv, 104));
            Assert.Equal("8", converter.GetStringValue(EDSDK.PropID_Av, 56));
            Assert.Equal("Custom", converter.GetStringValue(EDSDK.PropID_WhiteBalance, 6));
            Assert.Equal("5200", converter.GetStringValue(EDSDK.PropID_ColorTemperature, 5200));
            // Codes the converter does not know read as Unknown, and battery level has no labels
            // at all.
            Assert.Equal("Unknown", converter.GetStringValue(EDSDK.PropID_ISOSpeed, 1));
            Assert.Equal("Unknown", converter.GetStringValue(EDSDK.PropID_BatteryLevel, 80));

            Assert.Equal(3u, converter.GetDriveLensValue(DriveLensDistance.NearHigh));
            Assert.Equal(0x8002u, converter.GetDriveLensValue(DriveLensDistance.FarMiddle));

            Assert.Equal("Exposure", converter.GetPropertyString(EDSDK.PropID_Tv));
            Assert.Equal("LiveViewZoom", converter.GetPropertyString(EDSDK.PropID_Evf_Zoom));
            // Battery level has no property name, which is why the camera model announces it
            // itself.
            Assert.Null(converter.GetPropertyString(EDSDK.PropID_BatteryLevel));
        }

        [Fact]
        public void JpegDimensionsOfNonJpegBytesAreZero()
        {
            // Bytes that are not a JPEG give a zero size rather than an error.
            Assert.Equal(new Size(0, 0), CanonLiveViewCamera.GetJpegDimensions(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 0 }));
        }
    }
}

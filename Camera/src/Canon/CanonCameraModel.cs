/*
 * Presents a Canon camera, through the EDSDK library, as an ICameraModel that view models bind to.
 * The constructor wires the live-view helper's events, builds the commands and starts one
 * background worker. Public setters and commands only queue jobs and wake that worker. The worker
 * connects, drains the queue, pumps camera events into the three handlers and fetches live-view
 * frames. Camera values are cached in a locked dictionary, and every notification or list change
 * is posted to the dispatcher because it is produced on the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Waf.Applications;
using System.Waf.Foundation;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Common.Notifications;
using EDSDKLib;

namespace Camera.Canon
{
    /// <summary>
    /// The camera as ICameraModel shows it. One worker thread does all the camera work: it
    /// connects (and reconnects) through CameraInitializer, runs the queued commands, pumps the
    /// camera's events and fetches live-view frames while live view is on. What reaches the view
    /// models goes through the dispatcher.
    /// </summary>
    internal class CanonCameraModel : Model, ICameraModel, INotifier
    {
        /// <summary>
        /// Milliseconds the worker waits between connection attempts; a queued job wakes it sooner.
        /// </summary>
        private const int ReconnectInterval = 1000;
        /// <summary>
        /// Milliseconds between event pumps while live view is off.
        /// </summary>
        private const int EventInterval = 100;
        /// <summary>
        /// Milliseconds between live-view frames; WaitForLiveViewFrame also sleeps this long
        /// between tries.
        /// </summary>
        private const int LiveViewInterval = 30;

        /// <summary>
        /// Properties whose values Connect reads into the cache, so getters have a value before the
        /// camera sends any change event.
        /// </summary>
        private static readonly uint[] SettingIds =
        {
            EDSDK.PropID_Tv, EDSDK.PropID_Av, EDSDK.PropID_ISOSpeed, EDSDK.PropID_WhiteBalance, EDSDK.PropID_ImageQuality,
            EDSDK.PropID_AEModeSelect, EDSDK.PropID_ColorTemperature, EDSDK.PropID_Evf_DepthOfFieldPreview, EDSDK.PropID_Evf_Zoom,
            EDSDK.PropID_BatteryLevel, EDSDK.PropID_FocalLength
        };

        private readonly Dispatcher _dispatcher;
        private readonly CameraInitializer _initializer;
        private readonly CanonLiveViewCamera _liveViewCamera = new CanonLiveViewCamera();
        private readonly CanonValuesConverter _converter = new CanonValuesConverter();
        /// <summary>
        /// Jobs queued from any thread; only the worker dequeues and runs them.
        /// </summary>
        private readonly ConcurrentQueue<Action> _jobs = new ConcurrentQueue<Action>();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Cached property values by ID, written by the worker and read by getters on the UI
        /// thread, so every access takes a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<uint, uint> _values = new Dictionary<uint, uint>();
        /// <summary>
        /// The collections behind the *Values views, by property ID. They are filled only on the
        /// dispatcher, and their keys decide which lists Connect and description-change events
        /// refresh.
        /// </summary>
        private readonly Dictionary<uint, ObservableCollection<CameraProperty>> _valueLists = new Dictionary<uint, ObservableCollection<CameraProperty>>();
        private CanonRef _cameraRef = new CanonRef();
        private byte[] _wbCoefficients;
        private string _cameraModel, _cameraId, _lensModel;
        private bool _isConnected, _isShootingReady, _isLiveViewMode, _isRawDownload, _isPauseAfterFocusDrive, _linkTvWithAv;
        private Rect _lastZoomRect;
        /// <summary>
        /// Drives recorded between the start and final focus points, in the order they were made;
        /// MakeShot replays them.
        /// </summary>
        private List<DriveLensDistance> _focusSteps = new List<DriveLensDistance>();
        private bool _isRecordingFocusSteps;
        private int _mfImagesCount = 1;
        private Notification _lastNotification;

        public event OnImageMade OnImageMade;
        public event OnPartialImageStarted OnPartialImageStarted;
        public event OnImagePartReceived OnImagePartReceived;
        public event OnPartialImageReady OnPartialImageReady;
        public event OnExposureSwitchCandidate OnExposureSwitchCandidate;
        public event OnError OnError;
        public event OnImageRecieved ImageRecieved;

        public CanonCameraModel(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _initializer = new CameraInitializer
            {
                StateEventHandler = HandleStateEvent,
                ObjectEventHandler = HandleObjectEvent,
                PropertyEventHandler = HandlePropertyEvent
            };

            // Creating the views here registers their IDs in _valueLists before the worker starts,
            // so the first Connect already refreshes their lists.
            ExposureValues = CreateValuesView(EDSDK.PropID_Tv);
            ApertureValues = CreateValuesView(EDSDK.PropID_Av);
            ISOSpeedValues = CreateValuesView(EDSDK.PropID_ISOSpeed);
            WhiteBalanceValues = CreateValuesView(EDSDK.PropID_WhiteBalance);
            ImageQualityValues = CreateValuesView(EDSDK.PropID_ImageQuality);

            _liveViewCamera.PropertyChanged += (s, e) => RaisePropertyChangedTS(e.PropertyName);
            _liveViewCamera.ImageRecieved += (buffer, imageType) =>
            {
                Post(() => { if (ImageRecieved != null) ImageRecieved(buffer, imageType); });
                // This handler runs on the thread that fetched the frame, so the zoom rectangle is
                // compared there and only changes are announced.
                if (_lastZoomRect != _liveViewCamera.LiveViewZoomRect)
                {
                    _lastZoomRect = _liveViewCamera.LiveViewZoomRect;
                    RaisePropertyChangedTS("LiveViewZoomRect");
                    RaisePropertyChangedTS("FullLVResolution");
                }
            };
            _liveViewCamera.OnPartialImageStarted += (h, v) => Post(() => { if (OnPartialImageStarted != null) OnPartialImageStarted(h, v); });
            _liveViewCamera.OnImagePartReceived += (buffer, x, y, w, h) => Post(() => { if (OnImagePartReceived != null) OnImagePartReceived(buffer, x, y, w, h); });
            _liveViewCamera.OnPartialImageReady += (adjusted, crop) => Post(() => { if (OnPartialImageReady != null) OnPartialImageReady(adjusted, crop); });
            // The handler's answer decides the wait, so it is asked synchronously.
            _liveViewCamera.OnExposureSwitchCandidate += (buffer, isFirst) =>
            {
                var handler = OnExposureSwitchCandidate;
                // With no subscriber the answer is false.
                return handler != null && (bool)_dispatcher.Invoke(new Func<bool>(() => handler(buffer, isFirst)));
            };

            // Each command only queues its work for the worker. CanExecute needs a connection and
            // a parameter of the type the job casts to, so a wrong parameter disables the command
            // instead of throwing.
            LiveViewCommand = new DelegateCommand(p => Enqueue(() =>
            {
                if (!_liveViewCamera.LiveView((bool)p))
                    RaiseError((bool)p ? "Can't start live view" : "Can't stop live view");
                // Stopping live view drops any shot preparation, so the next live-view shot
                // prepares again.
                if (!(bool)p)
                    IsShootingReady = false;
            }), p => IsConnected && p is bool);
            LiveViewZoomCommand = new DelegateCommand(p => Enqueue(() => SetLiveViewZoom((LiveViewZoom)p)), p => IsConnected && p is LiveViewZoom);
            LiveViewAutofocusCommand = new DelegateCommand(p => Enqueue(() => _liveViewCamera.Autofocus((Point)p)), p => IsConnected && p is Point);
            SetCustomWBCommand = new DelegateCommand(p => Enqueue(() =>
            {
                if (!_liveViewCamera.DoWBByPoint((Point)p))
                    RaiseError("Can't set the white balance at that point");
            }), p => IsConnected && p is Point);
            DriveLensCommand = new DelegateCommand(p => Enqueue(() => DriveLens((DriveLensDistance)p, true)), p => IsConnected && p is DriveLensDistance);
            WaitForExposureChangedCommand = new DelegateCommand(p => Enqueue(() => _liveViewCamera.WaitForExposureChange()), p => IsConnected);
            PrepareShootingCommand = new DelegateCommand(p => Enqueue(() => PrepareShooting()), p => IsConnected);
            MakePreviewShotCommand = new DelegateCommand(p => Enqueue(MakePreviewShot), p => IsConnected);
            MakeShotCommand = new DelegateCommand(p => Enqueue(MakeShot), p => IsConnected);
            SetStartFocusPointCommand = new DelegateCommand(p => Enqueue(() =>
            {
                // A new start point discards earlier steps and resets the series to one picture
                // until the final point is set.
                _focusSteps = new List<DriveLensDistance>();
                _isRecordingFocusSteps = true;
                MFImagesCount = 1;
            }), p => IsConnected);
            SetFinalFocusPointCommand = new DelegateCommand(p => Enqueue(() =>
            {
                _isRecordingFocusSteps = false;
                // Each recorded drive adds one picture: three drives give four pictures.
                MFImagesCount = _focusSteps.Count + 1;
            }), p => IsConnected);

            // A background thread does not keep the process alive, and the loop in Run never ends
            // on its own.
            var worker = new Thread(Run) { IsBackground = true, Name = "Camera" };
            worker.Start();
        }

        #region Worker
        private void Enqueue(Action job)
        {
            _jobs.Enqueue(job);
            // Wakes the worker from its timed wait so the job runs without waiting out the
            // interval.
            _wake.Set();
        }

        private void Post(Action action)
        {
            // Asynchronous, so the worker never blocks on the UI thread.
            _dispatcher.BeginInvoke(action);
        }

        private void RaisePropertyChangedTS(string propertyName)
        {
            // For properties changed on the worker; the notification is raised on the dispatcher.
            Post(() => RaisePropertyChanged(propertyName));
        }

        private void RaiseError(string description)
        {
            Post(() =>
            {
                if (OnError != null)
                    OnError(description);
                // Runs on the dispatcher after OnError, so LastNotification changes on the UI
                // thread.
                LastNotification = Notification.CreateNotification("Camera", description, NotificationSeverity.Error);
            });
        }

        private void Run()
        {
            // A failed SDK start is reported but not retried; the loop still runs and keeps trying
            // to connect.
            if (EDSDK.EdsInitializeSDK() != EDSDK.EDS_ERR_OK)
                RaiseError("Can't initialise the camera SDK");
            while (true)
            {
                // While disconnected, only connection attempts run; queued jobs wait for a
                // connection.
                if (!IsConnected && !Connect())
                {
                    _wake.WaitOne(ReconnectInterval);
                    continue;
                }
                Action job;
                // IsConnected is checked before each job because a job or its events can
                // disconnect the camera, and the rest then wait for the reconnection.
                while (IsConnected && _jobs.TryDequeue(out job))
                    job();
                // Delivers the camera's pending events to the handlers on this thread, so they
                // never run at the same time as a job.
                EDSDK.EdsGetEvent();
                if (_liveViewCamera.IsLiveViewActive)
                    _liveViewCamera.GetNextLiveViewFrame();
                // A live-view frame roughly every 30 ms, otherwise events every 100 ms; Enqueue
                // can cut either wait short.
                _wake.WaitOne(_liveViewCamera.IsLiveViewActive ? LiveViewInterval : EventInterval);
            }
        }

        private bool Connect()
        {
            CanonRef cameraRef;
            if (!_initializer.ConnectToCamera(out cameraRef))
            {
                // A failed attempt still returns a reference, which is released here.
                cameraRef.Dispose();
                return false;
            }
            _cameraRef = cameraRef;
            _liveViewCamera.Camera = cameraRef.Ref;

            EDSDK.EdsGetPropertyData(cameraRef.Ref, EDSDK.PropID_ProductName, 0, out _cameraModel);
            EDSDK.EdsGetPropertyData(cameraRef.Ref, EDSDK.PropID_BodyID, 0, out _cameraId);
            EDSDK.EdsGetPropertyData(cameraRef.Ref, EDSDK.PropID_LensName, 0, out _lensModel);
            EDSDK.EdsGetPropertyData(cameraRef.Ref, EDSDK.PropID_WBCoeffs, 0, out _wbCoefficients);
            foreach (var id in SettingIds)
                ReadProperty(id);
            // ToList copies the keys before looping; each call posts a refill of that list to the
            // dispatcher.
            foreach (var id in _valueLists.Keys.ToList())
                ReadValueList(id);

            // Only a camera that offers the full-resolution zoom can move it around for a mosaic.
            EDSDK.EdsPropertyDesc zoomDesc;
            // PropDesc holds the allowed zoom values as ints, and only the first NumElements
            // entries are valid.
            _liveViewCamera.IsAdvancedModeSupported = EDSDK.EdsGetPropertyDesc(cameraRef.Ref, EDSDK.PropID_Evf_Zoom, out zoomDesc) == EDSDK.EDS_ERR_OK
                && zoomDesc.PropDesc.Take(zoomDesc.NumElements).Contains(unchecked((int)EDSDK.EvfZoom_Full));
            _liveViewCamera.Is750 = _cameraModel != null && _cameraModel.Contains("750D");

            // Set only after the cache and lists are read, so commands come on with values in
            // place; the names below make bindings read the new camera.
            IsConnected = true;
            foreach (var name in new[] { "CameraModel", "CameraID", "CameraLensModel", "WBCoefficients", "IsLiveViewEnabled",
                "Exposure", "Aperture", "ISOSpeed", "WhiteBalance", "ImageQuality", "Mode", "ColorTemperature", "DoFPreview" })
                RaisePropertyChangedTS(name);
            return true;
        }

        /// <summary>
        /// A lost camera: the reference goes, live view ends, and the worker looks for the camera
        /// again.
        /// </summary>
        private void Disconnect()
        {
            // Cleared before the handle is zeroed and released, so the worker's next pass does not
            // fetch a frame from a released camera.
            _liveViewCamera.IsLiveViewActive = false;
            _liveViewCamera.Camera = IntPtr.Zero;
            _cameraRef.Dispose();
            IsShootingReady = false;
            IsConnected = false;
            RaisePropertyChangedTS("IsLiveViewEnabled");
            RaiseError("The camera was disconnected");
        }
        #endregion

        #region Camera events
        private uint HandleStateEvent(uint inEvent, uint inParameter, IntPtr inContext)
        {
            // Only a shutdown matters here; every other state event is acknowledged and ignored.
            if (inEvent == EDSDK.StateEvent_Shutdown)
                Disconnect();
            return EDSDK.EDS_ERR_OK;
        }

        private uint HandlePropertyEvent(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext)
        {
            // A changed description refills the allowed values, but only for properties that have
            // a view.
            if (inEvent == EDSDK.PropertyEvent_PropertyDescChanged && _valueLists.ContainsKey(inPropertyID))
                ReadValueList(inPropertyID);
            if (inEvent != EDSDK.PropertyEvent_PropertyChanged)
                return EDSDK.EDS_ERR_OK;
            // The coefficients are a byte array, not a uint, so they bypass the value cache.
            if (inPropertyID == EDSDK.PropID_WBCoeffs)
            {
                EDSDK.EdsGetPropertyData(_cameraRef.Ref, EDSDK.PropID_WBCoeffs, 0, out _wbCoefficients);
                RaisePropertyChangedTS("WBCoefficients");
                return EDSDK.EDS_ERR_OK;
            }

            ReadProperty(inPropertyID);
            // A null name means no generic notification; ReadProperty announces battery level,
            // focal length and zoom itself.
            var name = _converter.GetPropertyString(inPropertyID);
            if (name != null)
                RaisePropertyChangedTS(name);
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// A picture waiting on the camera: the JPEG comes down as the photo, the RAW only when
        /// IsRawDownload is set, and is cancelled otherwise.
        /// </summary>
        private uint HandleObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            if (inEvent != EDSDK.ObjectEvent_DirItemRequestTransfer)
                return EDSDK.EDS_ERR_OK;
            // Disposing the wrapper releases the item reference on every path out of the block.
            using (var item = new CanonRef(inRef))
            {
                EDSDK.EdsDirectoryItemInfo info;
                if (EDSDK.EdsGetDirectoryItemInfo(item.Ref, out info) != EDSDK.EDS_ERR_OK)
                {
                    RaiseError("Can't read the picture's information");
                    return EDSDK.EDS_ERR_OK;
                }
                bool isRaw = info.Format == EDSDK.ObjectFormat_Raw;
                // Cancelling tells the camera the RAW file will not be fetched.
                if (isRaw && !IsRawDownload)
                {
                    EDSDK.EdsDownloadCancel(item.Ref);
                    return EDSDK.EDS_ERR_OK;
                }

                IntPtr streamRef;
                // A size of 0 asks for a stream that grows with the download.
                EDSDK.EdsCreateMemoryStream(0, out streamRef);
                using (var stream = new CanonRef(streamRef))
                {
                    IntPtr data;
                    if (EDSDK.EdsDownload(item.Ref, info.Size, stream.Ref) != EDSDK.EDS_ERR_OK
                        || EDSDK.EdsDownloadComplete(item.Ref) != EDSDK.EDS_ERR_OK
                        || EDSDK.EdsGetPointer(stream.Ref, out data) != EDSDK.EDS_ERR_OK)
                    {
                        RaiseError("Can't download " + info.szFileName);
                        return EDSDK.EDS_ERR_OK;
                    }
                    // The bytes are copied into a managed array while the stream is alive, because
                    // the pointer belongs to the stream released at the end of the block.
                    var buffer = new byte[info.Size];
                    Marshal.Copy(data, buffer, 0, buffer.Length);
                    Post(() =>
                    {
                        if (ImageRecieved != null)
                            ImageRecieved(buffer, isRaw ? ImageType.RawImage : ImageType.PhotoImage);
                        // Only the JPEG counts as the finished picture; a downloaded RAW is handed
                        // over without OnImageMade.
                        if (!isRaw && OnImageMade != null)
                            OnImageMade();
                    });
                }
            }
            return EDSDK.EDS_ERR_OK;
        }
        #endregion

        #region Properties of the camera
        private ICollectionView CreateValuesView(uint propertyId)
        {
            // The view wraps this same collection, so later Clear and Add calls reach the bound
            // controls.
            var values = new ObservableCollection<CameraProperty>();
            _valueLists[propertyId] = values;
            return CollectionViewSource.GetDefaultView(values);
        }

        private void ReadValueList(uint propertyId)
        {
            EDSDK.EdsPropertyDesc desc;
            var values = new List<CameraProperty>();
            // A failed read leaves the list empty, so the view is cleared rather than keeping
            // values from an earlier camera.
            if (EDSDK.EdsGetPropertyDesc(_cameraRef.Ref, propertyId, out desc) == EDSDK.EDS_ERR_OK)
                values = desc.PropDesc.Take(desc.NumElements)
                    .Select(v => unchecked((uint)v))
                    .Select(v => new CameraProperty(v, _converter.GetStringValue(propertyId, v))).ToList();
            var list = _valueLists[propertyId];
            // Values are built on the worker, but the bound collection is changed only on the
            // dispatcher.
            Post(() =>
            {
                list.Clear();
                foreach (var value in values)
                    list.Add(value);
            });
        }

        private void ReadProperty(uint propertyId)
        {
            uint value;
            // An unreadable value is removed from the cache, so getters return null rather than a
            // stale value.
            bool known = CanonCameraHelper.GetPropertyValue(_cameraRef.Ref, propertyId, out value);
            lock (_values)
            {
                if (known)
                    _values[propertyId] = value;
                else
                    _values.Remove(propertyId);
            }
            if (propertyId == EDSDK.PropID_Evf_Zoom && known)
            {
                // Both the 5x and the full zoom show as Zoom5x; anything other than x10, x5 or
                // full shows as Fit.
                _liveViewCamera.LiveViewZoom = value == EDSDK.EvfZoom_x10 ? LiveViewZoom.Zoom10x
                    : value == EDSDK.EvfZoom_x5 || value == EDSDK.EvfZoom_Full ? LiveViewZoom.Zoom5x : LiveViewZoom.Fit;
                RaisePropertyChangedTS("LiveViewZoom");
            }
            if (propertyId == EDSDK.PropID_BatteryLevel)
                RaisePropertyChangedTS("BatteryLevel");
            if (propertyId == EDSDK.PropID_FocalLength)
                RaisePropertyChangedTS("LensFocalLength");
        }

        private uint? Value(uint propertyId)
        {
            lock (_values)
            {
                uint value;
                // Null when the property has never been read successfully or the last read failed.
                return _values.TryGetValue(propertyId, out value) ? value : (uint?)null;
            }
        }

        private CameraProperty? GetSetting(uint propertyId)
        {
            var value = Value(propertyId);
            if (!value.HasValue)
                return null;
            // Pairs the raw code with the converter's label, as the value lists do, so a current
            // value can match an entry in its list.
            return new CameraProperty(value.Value, _converter.GetStringValue(propertyId, value.Value));
        }

        private bool WriteProperty(uint propertyId, uint value)
        {
            if (CanonCameraHelper.SetPropertyValue(_cameraRef.Ref, propertyId, value))
                return true;
            // Properties the converter has no name for are shown by their hexadecimal ID.
            RaiseError("Can't set " + (_converter.GetPropertyString(propertyId) ?? propertyId.ToString("X")) + " to " + _converter.GetStringValue(propertyId, value));
            return false;
        }

        /// <summary>
        /// Writes a setting on the camera; a null value is ignored. The camera's property event
        /// brings the new value back.
        /// </summary>
        private void SetSetting(uint propertyId, uint? value)
        {
            if (value.HasValue)
                Enqueue(() => WriteProperty(propertyId, value.Value));
        }

        private void SetSetting(uint propertyId, CameraProperty? value)
        {
            // A null CameraProperty becomes a null uint and is ignored by the overload above.
            SetSetting(propertyId, value.HasValue ? value.Value.Value : (uint?)null);
        }

        public CameraProperty? Exposure
        {
            get { return GetSetting(EDSDK.PropID_Tv); }
            set { SetSetting(EDSDK.PropID_Tv, value); }
        }

        /// <summary>
        /// With Tv linked to Av, each aperture step set here is met by the opposite exposure step.
        /// </summary>
        public CameraProperty? Aperture
        {
            get { return GetSetting(EDSDK.PropID_Av); }
            set
            {
                if (!value.HasValue)
                    return;
                uint newAperture = value.Value.Value;
                Enqueue(() =>
                {
                    // The old values come from the cache before the write; the camera's event
                    // updates the cache later.
                    uint? oldAperture = Value(EDSDK.PropID_Av), exposure = Value(EDSDK.PropID_Tv);
                    // The exposure is adjusted only after a successful write, with linking on,
                    // both old values known and the aperture changed.
                    if (!WriteProperty(EDSDK.PropID_Av, newAperture) || !LinkTvWithAv || !oldAperture.HasValue || !exposure.HasValue || oldAperture == newAperture)
                        return;
                    // Assumes one code unit is one step on both scales: exposure 100, aperture 40
                    // to 48 gives a target of 100 - 8 = 92. The nearest allowed exposure code to
                    // 92 is then written.
                    long target = (long)exposure.Value - ((long)newAperture - oldAperture.Value);
                    var allowed = _valueLists[EDSDK.PropID_Tv].Select(p => p.Value).ToList();
                    if (allowed.Count > 0)
                        WriteProperty(EDSDK.PropID_Tv, allowed.OrderBy(v => Math.Abs(v - target)).First());
                });
            }
        }

        public CameraProperty? WhiteBalance
        {
            get { return GetSetting(EDSDK.PropID_WhiteBalance); }
            set { SetSetting(EDSDK.PropID_WhiteBalance, value); }
        }

        public CameraProperty? ISOSpeed
        {
            get { return GetSetting(EDSDK.PropID_ISOSpeed); }
            set { SetSetting(EDSDK.PropID_ISOSpeed, value); }
        }

        public CameraProperty? ImageQuality
        {
            get { return GetSetting(EDSDK.PropID_ImageQuality); }
            set { SetSetting(EDSDK.PropID_ImageQuality, value); }
        }

        public CameraProperty? Mode
        {
            get { return GetSetting(EDSDK.PropID_AEModeSelect); }
        }

        public uint? ColorTemperature
        {
            get { return Value(EDSDK.PropID_ColorTemperature); }
            set { SetSetting(EDSDK.PropID_ColorTemperature, value); }
        }

        public byte[] WBCoefficients
        {
            get { return _wbCoefficients; }
            set
            {
                if (value == null)
                    return;
                // The copy taken here is what the queued write sends, whatever the caller later
                // does to its array.
                var coefficients = (byte[])value.Clone();
                Enqueue(() =>
                {
                    if (EDSDK.EdsSetPropertyData(_cameraRef.Ref, EDSDK.PropID_WBCoeffs, 0, coefficients.Length, coefficients) != EDSDK.EDS_ERR_OK)
                        RaiseError("Can't set the white balance coefficients");
                });
            }
        }

        public bool DoFPreview
        {
            // An unknown value compares as false.
            get { return Value(EDSDK.PropID_Evf_DepthOfFieldPreview) == 1; }
            set { SetSetting(EDSDK.PropID_Evf_DepthOfFieldPreview, value ? 1u : 0u); }
        }

        public bool LinkTvWithAv
        {
            get { return _linkTvWithAv; }
            // Raised directly on the calling thread: this flag lives only in the model and is
            // never set by the worker.
            set { if (_linkTvWithAv != value) { _linkTvWithAv = value; RaisePropertyChanged("LinkTvWithAv"); } }
        }

        public uint BatteryLevel
        {
            // Reads 0 while the level is unknown.
            get { return Value(EDSDK.PropID_BatteryLevel) ?? 0; }
        }

        public decimal? LensFocalLength
        {
            // The cached uint converts to decimal unchanged; null stays null.
            get { return Value(EDSDK.PropID_FocalLength); }
        }

        public string CameraLensModel { get { return _lensModel; } }
        public string CameraModel { get { return _cameraModel; } }
        public string CameraID { get { return _cameraId; } }

        public ICollectionView ExposureValues { get; private set; }
        public ICollectionView ApertureValues { get; private set; }
        public ICollectionView WhiteBalanceValues { get; private set; }
        public ICollectionView ISOSpeedValues { get; private set; }
        public ICollectionView ImageQualityValues { get; private set; }
        #endregion

        #region Connection and live view
        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    // Set from the worker, so the notification is posted.
                    RaisePropertyChangedTS("IsConnected");
                    // Every command can run only while connected, so each is re-queried.
                    Post(() =>
                    {
                        foreach (var command in new[] { DriveLensCommand, MakeShotCommand, MakePreviewShotCommand, PrepareShootingCommand, LiveViewZoomCommand,
                            LiveViewAutofocusCommand, WaitForExposureChangedCommand, LiveViewCommand, SetCustomWBCommand, SetStartFocusPointCommand, SetFinalFocusPointCommand })
                            ((DelegateCommand)command).RaiseCanExecuteChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Live view is offered whenever a camera is connected; Connect and Disconnect announce
        /// this name together with IsConnected.
        /// </summary>
        public bool IsLiveViewEnabled { get { return IsConnected; } }
        public bool IsLiveViewActive { get { return _liveViewCamera.IsLiveViewActive; } }
        public Rect LiveViewZoomRect { get { return _liveViewCamera.LiveViewZoomRect; } }
        public Size FullLVResolution { get { return _liveViewCamera.FullLVResolution; } }
        public LiveViewZoom LiveViewZoom { get { return _liveViewCamera.LiveViewZoom; } }

        public bool RotateImage180
        {
            get { return _liveViewCamera.RotateImage180; }
            set { _liveViewCamera.RotateImage180 = value; }
        }

        public Int32Rect CropRect
        {
            get { return _liveViewCamera.CropRect; }
            // A new crop voids any prepared live-view shot, so TakeOnePicture prepares again.
            set { _liveViewCamera.CropRect = value; IsShootingReady = false; }
        }

        public Int32Rect RightCropRect
        {
            get { return _liveViewCamera.RightCropRect; }
            set { _liveViewCamera.RightCropRect = value; IsShootingReady = false; }
        }

        private void SetLiveViewZoom(LiveViewZoom zoom)
        {
            // Only x10, x5 and fit are ever written; the full zoom is not chosen here.
            uint value = zoom == LiveViewZoom.Zoom10x ? EDSDK.EvfZoom_x10 : zoom == LiveViewZoom.Zoom5x ? EDSDK.EvfZoom_x5 : EDSDK.EvfZoom_Fit;
            if (!CanonCameraHelper.SetPropertyValue(_cameraRef.Ref, EDSDK.PropID_Evf_Zoom, value))
            {
                RaiseError("Can't zoom the live view");
                return;
            }
            // The cache and LiveViewZoom change only after the camera accepts the value.
            _liveViewCamera.LiveViewZoom = zoom;
            IsShootingReady = false;
            RaisePropertyChangedTS("LiveViewZoom");
        }
        #endregion

        #region Shooting
        public bool IsShootingReady
        {
            get { return _isShootingReady; }
            private set { if (_isShootingReady != value) { _isShootingReady = value; RaisePropertyChangedTS("IsShootingReady"); } }
        }

        public bool IsLiveViewMode
        {
            get { return _isLiveViewMode; }
            set { if (_isLiveViewMode != value) { _isLiveViewMode = value; RaisePropertyChanged("IsLiveViewMode"); } }
        }

        public bool IsRawDownload
        {
            get { return _isRawDownload; }
            set { if (_isRawDownload != value) { _isRawDownload = value; RaisePropertyChanged("IsRawDownload"); } }
        }

        public bool IsPauseAfterFocusDrive
        {
            get { return _isPauseAfterFocusDrive; }
            set { if (_isPauseAfterFocusDrive != value) { _isPauseAfterFocusDrive = value; RaisePropertyChanged("IsPauseAfterFocusDrive"); } }
        }

        /// <summary>
        /// The pictures a shot takes: one, or one at each focus step between the start and final
        /// focus points and at both ends.
        /// </summary>
        public int MFImagesCount
        {
            get { return _mfImagesCount; }
            private set { if (_mfImagesCount != value) { _mfImagesCount = value; RaisePropertyChangedTS("MFImagesCount"); } }
        }

        private bool PrepareShooting()
        {
            // Preparation here is for the real shot, never the preview.
            _liveViewCamera.IsPreviewImage = false;
            IsShootingReady = _liveViewCamera.PrepareLVShot();
            if (!IsShootingReady)
                RaiseError("Can't prepare the live view shot");
            return IsShootingReady;
        }

        private void MakePreviewShot()
        {
            // The preview flag is set only around this shot and cleared whatever the result.
            _liveViewCamera.IsPreviewImage = true;
            if (!_liveViewCamera.PrepareLVShot() || !_liveViewCamera.MakeLiveViewShot())
                RaiseError("Can't take the preview shot");
            _liveViewCamera.IsPreviewImage = false;
            // The preparation was for a preview, so a real shot must prepare again.
            IsShootingReady = false;
        }

        private void MakeShot()
        {
            for (int i = 0; i < MFImagesCount; i++)
            {
                // From the final focus point back to the start, one drive step between pictures.
                if (i > 0)
                {
                    // Steps are replayed from the last recorded drive back to the first. With
                    // three steps and four pictures, i = 1, 2 and 3 use steps 2, 1 and 0, each as
                    // FarHigh minus the recorded value. A failed drive or picture ends the series
                    // at once.
                    var step = _focusSteps[_focusSteps.Count - i];
                    if (!DriveLens((DriveLensDistance)(DriveLensDistance.FarHigh - step), false))
                        return;
                    if (IsPauseAfterFocusDrive && !WaitForLiveViewFrame())
                        return;
                }
                if (!TakeOnePicture())
                    return;
            }
            // Back to the final focus point, so the next shot takes the same series.
            for (int i = 0; i < MFImagesCount - 1; i++)
                if (!DriveLens(_focusSteps[i], false))
                    return;
        }

        private bool WaitForLiveViewFrame()
        {
            // Up to 100 tries 30 ms apart, about three seconds, before giving up.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                if (_liveViewCamera.GetNextLiveViewFrame())
                    return true;
                Thread.Sleep(LiveViewInterval);
            }
            RaiseError("No live view frame after the focus drive");
            return false;
        }

        private bool TakeOnePicture()
        {
            if (IsLiveViewMode)
            {
                // The shot is prepared only once; IsShootingReady stays set across the series
                // until a crop or zoom change clears it.
                if (!IsShootingReady && !PrepareShooting())
                    return false;
                if (!_liveViewCamera.MakeLiveViewShot())
                {
                    RaiseError("Can't take the live view shot");
                    return false;
                }
                return true;
            }
            if (EDSDK.EdsSendCommand(_cameraRef.Ref, EDSDK.CameraCommand_TakePicture, 0) != EDSDK.EDS_ERR_OK)
            {
                RaiseError("Can't take a picture");
                return false;
            }
            // Events are pumped right after the command rather than waiting for the worker's next
            // pass.
            EDSDK.EdsGetEvent();
            return true;
        }

        private bool DriveLens(DriveLensDistance distance, bool record)
        {
            var value = _converter.GetDriveLensValue(distance);
            if (EDSDK.EdsSendCommand(_cameraRef.Ref, EDSDK.CameraCommand_DriveLensEvf, (int)value) != EDSDK.EDS_ERR_OK)
            {
                RaiseError("Can't drive the lens");
                return false;
            }
            // Only user drives made while recording are stored; MakeShot passes false, so replayed
            // steps are never recorded again.
            if (record && _isRecordingFocusSteps)
                _focusSteps.Add(distance);
            return true;
        }
        #endregion

        #region Commands and notifications
        public ICommand DriveLensCommand { get; private set; }
        public ICommand MakeShotCommand { get; private set; }
        public ICommand MakePreviewShotCommand { get; private set; }
        public ICommand PrepareShootingCommand { get; private set; }
        public ICommand LiveViewZoomCommand { get; private set; }
        public ICommand LiveViewAutofocusCommand { get; private set; }
        public ICommand WaitForExposureChangedCommand { get; private set; }
        public ICommand LiveViewCommand { get; private set; }
        public ICommand SetCustomWBCommand { get; private set; }
        public ICommand SetStartFocusPointCommand { get; private set; }
        public ICommand SetFinalFocusPointCommand { get; private set; }

        public Notification LastNotification
        {
            get { return _lastNotification; }
            // Raised even when the same notification is set again; RaiseError sets it on the
            // dispatcher.
            private set { _lastNotification = value; RaisePropertyChanged("LastNotification"); }
        }
        #endregion
    }
}

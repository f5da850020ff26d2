/*
 * Exported through MEF as the ICameraViewModel, this view model owns a CanonCameraModel that it
 * creates in its constructor and forwards commands and settings to it. The constructor subscribes
 * to the camera's PropertyChanged and ImageRecieved events. Those handlers mirror live-view,
 * connection and notification state, and sort incoming byte buffers into the live view, JPEG or
 * RAW properties. Live view and custom white balance switch the IToolView between tools by exiting
 * tools mode and then starting another tool. Presets go to and from XML files through one shared
 * XmlSerializer, and any I/O or format failure becomes an error notification.
 */
using Common.Tools;
using System;
using System.ComponentModel.Composition;
using System.Waf.Applications;
using System.Waf.Foundation;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Common.Settings;
using Common.Notifications;
using System.IO;
using System.Xml.Serialization;

namespace Camera.Canon
{
    [Export("ICameraViewModel", typeof(ICameraViewModel))]
    public class CanonCameraViewModel : Model, ICameraViewModel, INotifier
    {
        private CanonCameraModel _camera;
        private BitmapSource _image;
        private CameraProperty? _imageQualityToRestore = null;
        /// <summary>
        /// Captured once in the constructor; some property change events and tool switches are
        /// queued on it with BeginInvoke rather than run inline.
        /// </summary>
        private System.Windows.Threading.Dispatcher _dispatcher;
        private bool _isWBMode = false;
        private CameraProperties? _focusedItem;
#region Public data
        /// <summary>
        /// Passes a null dispatcher, so the other constructor falls back to the dispatcher of the
        /// thread running composition.
        /// </summary>
        [ImportingConstructor]
        public CanonCameraViewModel([Import("SettingsViewModel")] SettingsViewModel settingsViewModel)
            : this(null, settingsViewModel)
        {
        }

        public CanonCameraViewModel(System.Windows.Threading.Dispatcher dispatcher, SettingsViewModel settingsViewModel)
        {
            SettingsViewModel = settingsViewModel;
            _dispatcher = dispatcher;
            if (_dispatcher == null)
                _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // The camera model gets the same dispatcher as this view model.
            _camera = new CanonCameraModel(_dispatcher);
            _camera.PropertyChanged +=
                (s, e) =>
                {
                    // Only the switch to inactive is mirrored here; the switch to active is set by
                    // LiveViewCommand after it runs the camera's command.
                    if (e.PropertyName == "IsLiveViewActive" && !_camera.IsLiveViewActive)
                    {
                        IsLiveViewActive = false;
                    }
                };
            // The parameter is a bool, true to start and false to stop; the stream is cleared
            // first even when the parameter is not a bool. IsLiveViewActive follows the parameter
            // only when the camera's own command could run, but the view is switched either way.
            // CanExecute tracks the camera's IsConnected.
            LiveViewCommand = new DelegateCommand(param =>
                                {
                                    LiveViewImageStream = null;
                                    if (!(param is bool))
                                        return;

                                    if (_camera.LiveViewCommand.CanExecute(param))
                                    {
                                       _camera.LiveViewCommand.Execute(param);
                                       IsLiveViewActive = (bool)param;
                                    }
                                    if (View != null)
                                    {
                                        View.ExitToolsMode();
                                        if ((bool)param == true)
                                            View.StartTool(Common.Tools.Tools.LiveViewTool, Camera);
                                    }
                                }, param => _camera.IsConnected);
            
            _camera.PropertyChanged +=
                (s, e) =>
                {
                    // LiveViewCommand's CanExecute reads IsConnected, so bindings must be told to
                    // query it again.
                    if (e.PropertyName == "IsConnected")
                        (LiveViewCommand as DelegateCommand).RaiseCanExecuteChanged();
                    // Assigning through the setter also forwards the notification to
                    // NotificationsViewModel.
                    if (e.PropertyName == "LastNotification")
                        LastNotification = _camera.LastNotification;
                };

            SetCustomWBCommand = new DelegateCommand(p =>
                                                         {
                                                             _camera.SetCustomWBCommand.Execute(p);
                                                         });

            SetPropertyFocusCommand = new DelegateCommand(p =>
                                                              {
                                                                  // Listeners see null before the new value; a
                                                                  // parameter that is not a CameraProperties leaves
                                                                  // FocusedItem null.
                                                                  FocusedItem = null;
                                                                  FocusedItem = p as CameraProperties?;
                                                              });
            InvertDoFPreviewCommand = new DelegateCommand (() => { Camera.DoFPreview = !Camera.DoFPreview; } );

            // Execute with true starts white balance mode, any other value ends it. CanExecute
            // with true needs live view active, null gives false, and anything else, for example
            // false, gives true.
            StartCustomWBCommand = new DelegateCommand(
                p => { if (Object.Equals(p, true)) StartCustomWB(); else EndCustomWB(); },
                p => { if (Object.Equals(p, true)) return IsLiveViewActive; else if (p == null) return false; else return true; }
                );

            // The camera's own command instance is exposed unchanged.
            PrepareShootingCommand = _camera.PrepareShootingCommand;
            // Both preset commands take the file path as a string and are disabled for any other
            // parameter.
            SavePresetCommand = new DelegateCommand(p => SavePreset((string)p), p => p is string);
            LoadPresetCommand = new DelegateCommand(p => LoadPreset((string)p), p => p is string);

            // Set through the property: the field starts false, so the inequality check passes and
            // the camera also receives true.
            RotateImage180 = true;
            _camera.ImageRecieved += (ms, imageType) =>
                                         {
                                             // Live view and temp images both feed
                                             // LiveViewImageStream; a temp image with a View
                                             // present also queues a switch to the custom white
                                             // balance tool.
                                             if (imageType == ImageType.LiveViewImage || imageType == ImageType.TempImage)
                                             {
                                                 LiveViewImageStream = ms;
                                                 if (View != null)
                                                     if (imageType == ImageType.TempImage)
                                                     {
                                                         _camera.ImageQuality = _imageQualityToRestore;
                                                         // Queued on the dispatcher so the tool switch runs
                                                         // on its thread, after this handler returns.
                                                         _dispatcher.BeginInvoke(
                                                             new Action(() =>
                                                             {
                                                                 View.ExitToolsMode();
                                                                 View.StartTool(Common.Tools.Tools.CustomWBTool, this);
                                                             }),
                                                             new object[] { });
                                                     }
                                             }
                                             else
                                                 switch (imageType)
                                                 {
                                                     // Photo and RAW buffers go to their own properties,
                                                     // which raise change only when the array reference
                                                     // differs.
                                                     case ImageType.PhotoImage:
                                                         JpegImageStream = ms;
                                                         break;
                                                     case ImageType.RawImage:
                                                         RawImageStream = ms;
                                                         break;
                                                 }
                                         };
            

        }
        ~CanonCameraViewModel()
        {
        }
        public bool IsWBMode
        {
            get { return _isWBMode; }
            set { _isWBMode = value; RaisePropertyChangedTS("IsWBMode"); }
        }
        /// <summary>
        /// Reached through StartCustomWBCommand with true, whose CanExecute requires live view to
        /// be active.
        /// </summary>
        private void StartCustomWB()
        {
            IsWBMode = true;
            View.StartTool(Common.Tools.Tools.CustomWBTool, this);
        }
        /// <summary>
        /// After leaving white balance mode the view goes back to the live view tool if live view
        /// is still running.
        /// </summary>
        private void EndCustomWB()
        {
            IsWBMode = false;
            if (View != null)
            {
                View.ExitToolsMode();
                if (this.IsLiveViewActive == true)
                    View.StartTool(Common.Tools.Tools.LiveViewTool, this.Camera);
            }
        }
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, including the same value.
        /// </summary>
        public CameraProperties? FocusedItem
        {
            get { return _focusedItem; }
            set { 
                _focusedItem = value;
                RaisePropertyChanged("FocusedItem");
            }
        }
#endregion

        #region ICameraViewModel Members

        /// <summary>
        /// Assigned by the host; LiveViewCommand, EndCustomWB and the image handler check it for
        /// null before use.
        /// </summary>
        public IToolView View { get; set; }

        private SettingsViewModel SettingsViewModel { get; set; }
        
        /// <summary>
        /// Queues the event on the captured dispatcher, so handlers run on its thread after the
        /// setter has returned.
        /// </summary>
        private void RaisePropertyChangedTS(string strPropertyName)
        {
            _dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged(strPropertyName)), new object[] { });
        }

        private bool _isLiveViewActive;
        public bool IsLiveViewActive
        {
            get { return _isLiveViewActive; }
            set { 
                // Turning live view off also clears white balance mode. StartCustomWBCommand's
                // CanExecute reads this flag, so its change is announced through the dispatcher.
                if (_isLiveViewActive != value)
                {
                    _isLiveViewActive = value;
                    if (IsLiveViewActive == false)
                        IsWBMode = false;
                    RaisePropertyChangedTS("IsLiveViewActive");
                    _dispatcher.BeginInvoke(new Action(() => StartCustomWBCommand.RaiseCanExecuteChanged()), new object[] { });
                }
            }
        }

        public ICameraModel Camera
        {
            get { return _camera; }
        }

        public BitmapSource Image
        {
            set
            {
                _image = value;
                RaisePropertyChanged("Image");
            }
            get { return _image; }
        }

        private bool _rotateImage180;
        /// <summary>
        /// The value is pushed to the camera only on an actual change.
        /// </summary>
        public bool RotateImage180
        {
            get { return _rotateImage180; }
            set
            {
                if (_rotateImage180 != value)
                {
                    _rotateImage180 = value;
                    _camera.RotateImage180 = value;
                    RaisePropertyChanged("RotateImage180");
                }
            }
        }

        private byte[] _jpegImageStream;
        /// <summary>
        /// Compares references: assigning the same array again raises nothing, while a new array
        /// with equal bytes does.
        /// </summary>
        public byte[] JpegImageStream
        {
            set
            {
                if (_jpegImageStream != value)
                {
                    _jpegImageStream = value;
                    RaisePropertyChangedTS("JpegImageStream");
                }
            }
            get { return _jpegImageStream; }
        }

        private byte[] _rawImageStream;
        public byte[] RawImageStream
        {
            set
            {
                if (_rawImageStream != value)
                {
                    _rawImageStream = value;
                    RaisePropertyChangedTS("RawImageStream");
                }
            }
            get { return _rawImageStream; }
        }

        private byte[] _liveViewImage;
        /// <summary>
        /// Unlike the JPEG and RAW buffers, this raises on every set, null included, and raises
        /// directly rather than through the dispatcher.
        /// </summary>
        public byte[] LiveViewImageStream
        {
            set
            {
                _liveViewImage = value;
                RaisePropertyChanged("LiveViewImageStream");
            }
            get { return _liveViewImage; }
        }
        
        /// <summary>
        /// Copies the raw Value of every setting the camera currently reports; settings it reports
        /// as null keep CameraPreset's defaults. Mode is saved although LoadPreset never applies
        /// it. Coefficients are kept only when the white balance description is "Custom", and the
        /// colour temperature only when it is "ColorTemp".
        /// </summary>
        private CameraPreset GetPreset()
        {
            CameraPreset result = new CameraPreset();
            string whiteBalance = null;
            if (Camera.Mode.HasValue)
                result.Mode = Camera.Mode.Value.Value;
            if (Camera.Exposure.HasValue)
                result.Exposure = Camera.Exposure.Value.Value;
            if (Camera.ImageQuality.HasValue)
                result.ImageQuality = Camera.ImageQuality.Value.Value;
            if (Camera.Aperture.HasValue)
                result.Aperture = Camera.Aperture.Value.Value;
            if (Camera.WhiteBalance.HasValue)
            {
                result.WhiteBalance = Camera.WhiteBalance.Value.Value;
                whiteBalance = Camera.WhiteBalance.Value.Description;
            }
            if (Camera.ISOSpeed.HasValue)
                result.ISOSpeed = Camera.ISOSpeed.Value.Value;
            if (whiteBalance == "Custom")
                if (_camera.WBCoefficients != null)
                    result.WBCoeffs = _camera.WBCoefficients;
            if (whiteBalance == "ColorTemp")
                if (_camera.ColorTemperature.HasValue)
                    result.ColorTemperature = (uint)_camera.ColorTemperature;
            return result;
        }
        
        /// <summary>
        /// Static and read-only, so every instance shares one serializer for the CameraPreset type.
        /// </summary>
        private static readonly XmlSerializer PresetSerializer = new XmlSerializer(typeof(CameraPreset));

        /// <summary>
        /// Writes the camera's settings to a preset file; a failure becomes a notification.
        /// </summary>
        private void SavePreset(string filePath)
        {
            try
            {
                // File.Create overwrites an existing file; a failure in creating the file or
                // serializing becomes an Error notification titled "Preset".
                using (var stream = File.Create(filePath))
                    PresetSerializer.Serialize(stream, GetPreset());
            }
            catch (Exception e)
            {
                LastNotification = Notification.CreateNotification("Preset", e.Message, NotificationSeverity.Error);
            }
        }

        /// <summary>
        /// Sets on the camera what a preset file holds. The mode is the camera's own and is not
        /// set; a setting the file leaves unset stays as it is.
        /// </summary>
        private void LoadPreset(string filePath)
        {
            CameraPreset preset;
            try
            {
                // When reading or deserializing fails, a notification is raised and the method
                // returns before any camera setting changes.
                using (var stream = File.OpenRead(filePath))
                    preset = (CameraPreset)PresetSerializer.Deserialize(stream);
            }
            catch (Exception e)
            {
                LastNotification = Notification.CreateNotification("Preset", e.Message, NotificationSeverity.Error);
                return;
            }
            // A null number becomes a null setting; a value becomes a CameraProperty built from
            // that value and a null second argument.
            Func<uint?, CameraProperty?> setting = v => v.HasValue ? new CameraProperty(v.Value, null) : (CameraProperty?)null;
            Camera.ImageQuality = setting(preset.ImageQuality);
            // The aperture goes first: with Tv linked to Av it moves the exposure, which the
            // preset's own exposure then replaces.
            Camera.Aperture = setting(preset.Aperture);
            Camera.Exposure = setting(preset.Exposure);
            Camera.ISOSpeed = setting(preset.ISOSpeed);
            Camera.WhiteBalance = setting(preset.WhiteBalance);
            // These two are assigned exactly as read, without the null-to-setting mapping used
            // above.
            Camera.WBCoefficients = preset.WBCoeffs;
            Camera.ColorTemperature = preset.ColorTemperature;
        }

        /// <summary>
        /// Filled by MEF; while it is null, notifications are stored and raised but not forwarded.
        /// </summary>
        [Import("NotificationsViewModel", typeof(NotificationsViewModel))]
        public NotificationsViewModel NotificationsViewModel
        {
            get;
            set;
        }
        private Notification _lastNotification;
        public Notification LastNotification
        {
            get
            {
                return _lastNotification;
            }
            set
            {
                // Only a different notification is forwarded, and forwarding happens before
                // PropertyChanged is raised.
                if (_lastNotification != value)
                {
                    _lastNotification = value;
                    if (NotificationsViewModel != null)
                        NotificationsViewModel.AddNotificationCommand.Execute(_lastNotification);
                    base.RaisePropertyChanged("LastNotification");
                }
            }
        }

        /// <summary>
        /// Typed as DelegateCommand so that IsLiveViewActive can call RaiseCanExecuteChanged on it.
        /// </summary>
        public DelegateCommand StartCustomWBCommand { get; private set; }
                
        public ICollectionView ColorProfiles { get; private set; }
        public ICommand LiveViewCommand { get; private set; }
        public ICommand SetCustomWBCommand { get; private set; }
        public ICommand LoadPresetCommand { get; private set; }
        public ICommand SavePresetCommand { get; private set; }
        public ICommand SetPropertyFocusCommand { get; private set; }
        public ICommand InvertDoFPreviewCommand { get; private set; }
        public ICommand PrepareShootingCommand { get; private set; }
        #endregion
    }
}

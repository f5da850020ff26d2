/*
 * Defines what a camera model offers its view models. Each setting is a nullable CameraProperty,
 * with an ICollectionView that lists its allowed values. It also offers commands for shooting,
 * live view, zoom, autofocus and lens drive, and state flags such as connection and readiness.
 * Events report finished shots, images delivered in parts, exposure switch candidates and errors.
 * Through INotifyPropertyChanged, a view model can follow state such as IsLiveViewActive and
 * IsConnected.
 */
using System.Windows.Input;
using System.Windows;
using System;
using System.ComponentModel;

namespace Camera
{
    public delegate void OnImageMade();
    
    /// <summary>
    /// Announces how many horizontal and vertical parts the coming image is split into.
    /// </summary>
    public delegate void OnPartialImageStarted(int nHorParts, int nVertParts);

    /// <summary>
    /// Width and height are optional and default to -1.
    /// </summary>
    public delegate void OnImagePartReceived(byte[] jpegBuffer, int xOffset, int yOffset, int width = -1, int height = -1);

    public delegate void OnPartialImageReady(System.Nullable<Int32Rect> adjustedCrop, Int32Rect cropInfo);

    /// <summary>
    /// Handlers return a bool to the code that raises the event.
    /// </summary>
    public delegate bool OnExposureSwitchCandidate(byte[] jpegBuffer, bool isFirstImage);
    
    public delegate void OnError(string description);
    public interface ICameraModel : INotifyPropertyChanged
    {
        event OnImageMade OnImageMade;

        event OnPartialImageStarted OnPartialImageStarted;

        event OnImagePartReceived OnImagePartReceived;

        event OnPartialImageReady OnPartialImageReady;

        event OnExposureSwitchCandidate OnExposureSwitchCandidate;

        event OnError OnError;

        /// <summary>
        /// A null value means the setting is not reported; CanonCameraViewModel.GetPreset leaves
        /// such settings out of a preset.
        /// </summary>
        CameraProperty? Exposure { get; set; }
        CameraProperty? Aperture { get; set; }
        CameraProperty? WhiteBalance { get; set; }
        uint? ColorTemperature { get; set; }
        byte[] WBCoefficients { get; set; }
        Rect LiveViewZoomRect { get; }
        Size FullLVResolution { get; }

        CameraProperty? ISOSpeed { get; set; }
        CameraProperty? ImageQuality { get; set; }
        LiveViewZoom LiveViewZoom { get; }

        /// <summary>
        /// Read-only here, so a preset cannot set the camera's mode.
        /// </summary>
        CameraProperty? Mode { get; }

        uint BatteryLevel { get;}

        bool IsLiveViewActive { get;}
        bool IsLiveViewEnabled { get; }
        bool DoFPreview { get; set; }
        bool LinkTvWithAv { get; set; }

        System.ComponentModel.ICollectionView ExposureValues { get;}
        System.ComponentModel.ICollectionView ApertureValues { get; }
        System.ComponentModel.ICollectionView WhiteBalanceValues { get; }
        System.ComponentModel.ICollectionView ISOSpeedValues { get; }
        System.ComponentModel.ICollectionView ImageQualityValues { get; }

        ICommand DriveLensCommand { get; }

        ICommand MakeShotCommand { get; }
        ICommand MakePreviewShotCommand { get; }
        ICommand PrepareShootingCommand { get; }
        ICommand LiveViewZoomCommand { get; }
        ICommand LiveViewAutofocusCommand { get; }
        ICommand WaitForExposureChangedCommand { get; }

        bool IsLiveViewMode { get; set; }
        bool IsConnected { get; }
        Int32Rect CropRect { get; set; }

        Int32Rect RightCropRect { get; set; }

        String CameraLensModel { get; }
        String CameraModel { get; }
        Nullable<decimal> LensFocalLength { get; }
        String CameraID { get; }

        bool IsShootingReady { get; }
        bool IsRawDownload { get; set; }
        bool IsPauseAfterFocusDrive { get; set; }
        ICommand SetStartFocusPointCommand { get; }
        ICommand SetFinalFocusPointCommand { get; }
        int MFImagesCount { get; }

    }
}

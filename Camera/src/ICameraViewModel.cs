/*
 * Defines the contract the UI uses for one camera. It exposes the camera model, the live view,
 * white balance and focus state, and the received image buffers as byte arrays. It also exposes
 * commands for live view, white balance, presets and shooting preparation, with changes reported
 * through INotifyPropertyChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Common.Tools;

namespace Camera
{
    /// <summary>
    /// Values for FocusedItem, naming which camera setting has focus.
    /// </summary>
    public enum CameraProperties { Exposure, Aperture, ISO, WhiteBalance, ColorTemperature, ImageQuality }
    public interface ICameraViewModel : INotifyPropertyChanged
    {
        ICameraModel Camera { get; }
        CameraProperties? FocusedItem { get; set; }
        IToolView View{ get; set; }

        bool RotateImage180 { get; set; }
        bool IsLiveViewActive{ get; set; }
        bool IsWBMode { get; set; }

        ICollectionView ColorProfiles { get; }

        byte[] JpegImageStream { get; }
        byte[] LiveViewImageStream { get; }
        byte[] RawImageStream { get; }

        ICommand LiveViewCommand { get; }
        ICommand SetCustomWBCommand { get; }
        ICommand LoadPresetCommand { get; }
        ICommand SavePresetCommand { get; }
        ICommand SetPropertyFocusCommand { get; }
        ICommand InvertDoFPreviewCommand { get; }
        ICommand PrepareShootingCommand { get; }


    }
}

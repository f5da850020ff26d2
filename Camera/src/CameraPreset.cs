namespace Camera
{
    /// <summary>
    /// The camera settings a preset file keeps. A setting the camera did not report stays null
    /// and is left as it is when the preset is loaded.
    /// </summary>
    public class CameraPreset
    {
        public uint? Mode { get; set; }
        public uint? Exposure { get; set; }
        public uint? ImageQuality { get; set; }
        public uint? Aperture { get; set; }
        public uint? WhiteBalance { get; set; }
        public uint? ISOSpeed { get; set; }
        public byte[] WBCoeffs { get; set; }
        public uint? ColorTemperature { get; set; }
    }
}

namespace Camera
{
    /// <summary>
    /// A camera setting: the camera's code and the label shown for it.
    /// </summary>
    public struct CameraProperty
    {
        public CameraProperty(uint value, string description)
            : this()
        {
            Value = value;
            Description = description;
        }

        public uint Value { get; set; }

        public string Description { get; set; }
    }
}

using System;

namespace Common.Presets
{
    /// <summary>
    /// Describes a named preset with a Guid, a file path, and editable and drop-down visibility
    /// flags.
    /// </summary>
    public interface IPreset
    {
        string Name { get; set; }
        bool IsEditable { get; set; }
        bool IsVisibleOnDropDown { get; set; }
        Guid ID { get; set; }
        string FilePath { get; set; }
    }
}

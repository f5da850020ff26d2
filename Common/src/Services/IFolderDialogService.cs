using System;

namespace Common.Services
{
    /// <summary>
    /// Abstracts a folder picker: set Description, RootFolder and the button option, call
    /// ShowDialog, then read SelectedPath.
    /// </summary>
    public interface IFolderDialogService
    {
        string Description { get; set; }
        Environment.SpecialFolder RootFolder { get; set; }
        string SelectedPath { get; set; }
        bool ShowNewFolderButton { get; set; }
        bool ShowDialog();
    }  
}

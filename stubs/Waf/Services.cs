// Stand-in for System.Waf.Applications.Services (WPF Application Framework): file dialog and message service contracts.
using System.Collections.Generic;

namespace System.Waf.Applications.Services
{
    /// <summary>
    /// A file type shown in a file dialog: its description and its extension (".png").
    /// </summary>
    public class FileType
    {
        public FileType(string description, string fileExtension)
        {
            Description = description;
            FileExtension = fileExtension;
        }

        public string Description { get; private set; }

        public string FileExtension { get; private set; }
    }

    /// <summary>
    /// The outcome of a file dialog; the empty result stands for a cancelled dialog.
    /// </summary>
    public class FileDialogResult
    {
        public FileDialogResult() { }

        public FileDialogResult(string fileName, FileType selectedFileType)
        {
            FileName = fileName;
            SelectedFileType = selectedFileType;
        }

        public string FileName { get; private set; }

        public FileType SelectedFileType { get; private set; }

        public bool IsValid { get { return FileName != null && SelectedFileType != null; } }
    }

    public interface IFileDialogService
    {
        FileDialogResult ShowOpenFileDialog(object owner, IEnumerable<FileType> fileTypes, FileType defaultFileType, string defaultFileName);

        FileDialogResult ShowSaveFileDialog(object owner, IEnumerable<FileType> fileTypes, FileType defaultFileType, string defaultFileName);
    }

    public static class FileDialogServiceExtensions
    {
        /// <summary>
        /// Opens a file of the one given type, with no owner and no default name.
        /// </summary>
        public static FileDialogResult ShowOpenFileDialog(this IFileDialogService service, FileType fileType)
        {
            if (service == null) throw new ArgumentNullException(nameof(service));
            return service.ShowOpenFileDialog(null, new[] { fileType }, fileType, null);
        }
    }

    public interface IMessageService
    {
        void ShowMessage(object owner, string message);

        void ShowWarning(object owner, string message);

        void ShowError(object owner, string message);

        bool? ShowQuestion(object owner, string message);

        bool ShowYesNoQuestion(object owner, string message);
    }
}

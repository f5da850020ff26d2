/*
 * Shows WPF open and save file dialogs and returns the choice as a FileDialogResult. Both entry
 * points return null when no file types are given and fall back to the application's main window
 * as owner. Both then share ShowFileDialog, which preselects the default type, splits a default
 * path into file name and starting folder, builds the filter, and maps the chosen filter back to
 * its FileType. IsDialogActive is true while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Waf.Applications.Services;
using System.Windows;
using Microsoft.Win32;

namespace Common.Services
{
    /// <summary>
    ///	A service to open and save files.
    /// </summary>
    [Export("IFileDialogService", typeof(IFileDialogService))]
    public class FileDialogService : IFileDialogService
    {
        public bool IsDialogActive { get; private set; }

        public FileDialogResult ShowOpenFileDialog(object owner, IEnumerable<FileType> fileTypes,
                                                   FileType defaultFileType, string defaultFileName)
        {
            if (fileTypes == null || !fileTypes.Any())
                return null;

            var dialog = new OpenFileDialog();
            if (owner == null && Application.Current != null)
                owner = Application.Current.MainWindow;
            return ShowFileDialog(owner, dialog, fileTypes, defaultFileType, defaultFileName);
        }

        public FileDialogResult ShowSaveFileDialog(object owner, IEnumerable<FileType> fileTypes,
                                                   FileType defaultFileType, string defaultFileName)
        {
            if (fileTypes == null || !fileTypes.Any())
                return null;

            var dialog = new SaveFileDialog();
            if (owner == null && Application.Current != null)
                owner = Application.Current.MainWindow;
            return ShowFileDialog(owner, dialog, fileTypes, defaultFileType, defaultFileName);
        }

        private FileDialogResult ShowFileDialog(object owner, FileDialog dialog, IEnumerable<FileType> fileTypes,
                                                FileType defaultFileType, string defaultFileName)
        {
            // The FileType list is 0-based while FilterIndex is 1-based. A default type missing
            // from the list leaves the dialog's own filter choice.
            int defaultFileTypeIndex = fileTypes.ToList().IndexOf(defaultFileType);
            if (defaultFileTypeIndex >= 0)
                dialog.FilterIndex = defaultFileTypeIndex + 1;

            if (!string.IsNullOrEmpty(defaultFileName))
            {
                dialog.FileName = Path.GetFileName(defaultFileName);
                string folder = Path.GetDirectoryName(defaultFileName);
                if (!string.IsNullOrEmpty(folder))
                    dialog.InitialDirectory = folder;
            }

            dialog.Filter = CreateFilter(fileTypes);
            IsDialogActive = true;
            if (owner == null && Application.Current != null)
                owner = Application.Current.MainWindow;
            bool? dialogResult = dialog.ShowDialog(owner as Window);
            if (dialogResult == true)
            {
                // For example, FilterIndex 2 maps back to the second FileType; an index outside
                // the list yields a null file type.
                int fileTypeIndex = dialog.FilterIndex - 1;
                if (fileTypeIndex >= 0 && fileTypeIndex < fileTypes.Count())
                    defaultFileType = fileTypes.ElementAt(fileTypeIndex);
                else
                    defaultFileType = null;
                IsDialogActive = false;
                return new FileDialogResult(dialog.FileName, defaultFileType);
            }
            else
            {
                // Cancelling or closing gives an empty FileDialogResult rather than null.
                IsDialogActive = false;
                return new FileDialogResult();
            }
        }

        private static string CreateFilter(IEnumerable<FileType> fileTypes)
        {
            string filter = "";
            foreach (FileType fileType in fileTypes)
            {
                if (!string.IsNullOrEmpty(filter))
                    filter += "|";

                // Each type adds a "description|*extension" pair, so the extension carries its own
                // dot. For example, types ("Images", ".png") and ("All", ".*") give
                // "Images|*.png|All|*.*".
                filter += fileType.Description + "|*" + fileType.FileExtension;
            }
            return filter;
        }
    }
}

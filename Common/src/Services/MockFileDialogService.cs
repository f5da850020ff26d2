/*
 * Stands in for a file dialog: both open and save return a result built from the FileName property
 * and the first offered file type, without showing anything or using the owner, default type or
 * default name.
 */
using System.Collections.Generic;
using System.Waf.Applications.Services;

namespace Common.Services
{
    public class MockFileDialogService : IFileDialogService
    {
        /// <summary>
        /// Read on every dialog call, so a test can change it between calls.
        /// </summary>
        public string FileName { get; set; }

        public FileDialogResult ShowOpenFileDialog(object owner, IEnumerable<FileType> fileTypes,
                                                   FileType defaultFileType, string defaultFileName)
        {
            return PrepareResult(fileTypes);
        }

        public FileDialogResult ShowSaveFileDialog(object owner, IEnumerable<FileType> fileTypes,
                                                   FileType defaultFileType, string defaultFileName)
        {
            return PrepareResult(fileTypes);
        }

        private FileDialogResult PrepareResult(IEnumerable<FileType> fileTypes)
        {
            // Always reports the first file type. An empty list throws
            // ArgumentOutOfRangeException, and a null list throws too.
            return new FileDialogResult(FileName, new List<FileType>(fileTypes)[0]);
        }
    }
}

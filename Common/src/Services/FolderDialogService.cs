/*
 * Wraps the Windows Forms folder browser for WPF code. Each ShowDialog builds a fresh dialog from
 * the service's current settings and shows it over the main WPF window when there is one. The
 * chosen path is copied back into SelectedPath only on OK. Description and SelectedPath read as
 * empty strings rather than null. Wpf32Window turns a WPF window's handle into the IWin32Window
 * owner that the Forms dialog takes.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Forms;

namespace Common.Services
{
    [Export("IFolderDialogService", typeof(IFolderDialogService))]
    public class FolderDialogService : IFolderDialogService
    {
        private string _description;
        private string _selectedPath;

        [ImportingConstructor]
        public FolderDialogService()
        {
            // By default, browsing starts at My Computer and the new-folder button is hidden.
            RootFolder = Environment.SpecialFolder.MyComputer;
            ShowNewFolderButton = false;
        }

        public string Description
        {
            get { return _description ?? string.Empty; }
            set { _description = value; }
        }

        public Environment.SpecialFolder RootFolder { get; set; }

        public string SelectedPath
        {
            get { return _selectedPath ?? string.Empty; }
            set { _selectedPath = value; }
        }

        public bool ShowNewFolderButton { get; set; }

        public bool ShowDialog()
        {
            // SelectedPath is both the starting folder and, after OK, the result; cancelling
            // leaves it unchanged.
            using (var dialog = CreateDialog())
            {
                bool result;
                if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow != null)
                    result =
                        dialog.ShowDialog(System.Windows.Application.Current.MainWindow.AsWin32Window()) == DialogResult.OK;
                else
                    result = dialog.ShowDialog() == DialogResult.OK;

                if (result)
                    SelectedPath = dialog.SelectedPath;

                return result;
            }
        }

        private FolderBrowserDialog CreateDialog()
        {
            return new FolderBrowserDialog
            {
                Description = Description,
                RootFolder = RootFolder,
                SelectedPath = SelectedPath,
                ShowNewFolderButton = ShowNewFolderButton
            };
        }
    }

    internal static class WindowExtensions
    {
        public static IWin32Window AsWin32Window(this Window window)
        {
            return new Wpf32Window(window);
        }
    }

    internal class Wpf32Window : IWin32Window
    {
        public Wpf32Window(Window window)
        {
            // The handle is read once here; a window whose native window has not been created yet
            // gives zero.
            Handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; private set; }
    }
}

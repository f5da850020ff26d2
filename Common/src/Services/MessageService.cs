/*
 * Shows WPF message boxes. Every public method resolves the owner the same way, falling back to
 * the main window when the given owner is not a Window. Each box uses the product name as caption
 * and right-to-left reading when the current UI culture needs it. The question methods turn the
 * clicked button into a result. ShowMessageBox sets IsDialogActive for the time a box is open.
 */
using System.ComponentModel.Composition;
using System.Globalization;
using System.Waf.Applications;
using System.Waf.Applications.Services;
using System.Windows;

namespace Common.Services
{
    /// <summary>
    ///	A service that provides message boxes with a simplified interface.
    /// </summary>
    [Export("IMessageService", typeof(IMessageService))]
    public class MessageService : IMessageService
    {
        /// <summary>
        /// The default result for the OK-only boxes; None passes no particular default button.
        /// </summary>
        private static MessageBoxResult MessageBoxResult
        {
            get { return MessageBoxResult.None; }
        }

        public bool IsDialogActive { get; private set; }

        /// <summary>
        /// Evaluated on each use, so a change of UI culture between calls is picked up.
        /// </summary>
        private static MessageBoxOptions MessageBoxOptions
        {
            get
            {
                if (CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
                    return MessageBoxOptions.RtlReading;
                else
                    return MessageBoxOptions.None;
            }
        }

        /// <summary>
        /// A plain box with an OK button and no icon.
        /// </summary>
        public void ShowMessage(object owner, string message)
        {
            Window ownerWindow = owner as Window;
            if (ownerWindow == null && System.Windows.Application.Current != null)
                ownerWindow = System.Windows.Application.Current.MainWindow;
            ShowMessageBox(ownerWindow, message, ApplicationInfo.ProductName, MessageBoxButton.OK,
                           MessageBoxImage.None, MessageBoxResult, MessageBoxOptions);
        }

        public void ShowWarning(object owner, string message)
        {
            Window ownerWindow = owner as Window;
            if (ownerWindow == null && System.Windows.Application.Current != null)
                ownerWindow = System.Windows.Application.Current.MainWindow;
            ShowMessageBox(ownerWindow, message, ApplicationInfo.ProductName, MessageBoxButton.OK,
                           MessageBoxImage.Warning, MessageBoxResult, MessageBoxOptions);
        }

        public void ShowError(object owner, string message)
        {
            Window ownerWindow = owner as Window;
            if (ownerWindow == null && System.Windows.Application.Current != null)
                ownerWindow = System.Windows.Application.Current.MainWindow;
            ShowMessageBox(ownerWindow, message, ApplicationInfo.ProductName, MessageBoxButton.OK,
                           MessageBoxImage.Error, MessageBoxResult, MessageBoxOptions);
        }

        public bool? ShowQuestion(object owner, string message)
        {
            Window ownerWindow = owner as Window;
            if (ownerWindow == null && System.Windows.Application.Current != null)
                ownerWindow = System.Windows.Application.Current.MainWindow;
            // Cancel is the default, and the close button or Escape also gives Cancel, so any
            // answer other than Yes or No returns null.
            MessageBoxResult result = ShowMessageBox(ownerWindow, message, ApplicationInfo.ProductName,
                                                     MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                                     MessageBoxResult.Cancel, MessageBoxOptions);
            if (result == MessageBoxResult.Yes)
                return true;
            else if (result == MessageBoxResult.No)
                return false;
            else
                return null;
        }

        public bool ShowYesNoQuestion(object owner, string message)
        {
            Window ownerWindow = owner as Window;
            if (ownerWindow == null && System.Windows.Application.Current != null)
                ownerWindow = System.Windows.Application.Current.MainWindow;
            // The default is No, and any result other than Yes counts as false.
            return ShowMessageBox(ownerWindow, message, ApplicationInfo.ProductName, MessageBoxButton.YesNo,
                                  MessageBoxImage.Question,
                                  MessageBoxResult.No, MessageBoxOptions) == MessageBoxResult.Yes;
        }

        private MessageBoxResult ShowMessageBox(Window owner, string messageBoxText, string caption,
                                                MessageBoxButton button, MessageBoxImage icon,
                                                MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            IsDialogActive = true;
            MessageBoxResult result;
            // Without an owner, the box is shown unowned instead of over a window.
            if (owner != null)
                result = System.Windows.MessageBox.Show(owner, messageBoxText, caption, button, icon, defaultResult,
                                                        options);
            else
                result = System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, defaultResult, options);
            IsDialogActive = false;
            return result;
        }
    }
}

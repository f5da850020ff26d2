/*
 * Code-behind for a borderless window template: its event handlers resolve the owning window from
 * the sending element, then drag, maximise, restore, minimise or close it. Each handler first
 * calls GetWindow, which stores the window in Window; Header is found by name in that window's
 * template. A press on the header drags or, on double-click, toggles maximised, and setting
 * ignoreNextMouseMove then makes the next mouse-move skip once. A move while maximised restores
 * and drags the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UIElements
{
    // ReSharper disable once RedundantExtendsListEntry
    public partial class BorderlessWindowTemplate : ResourceDictionary
    {
        /// <summary>
        /// Keeps the move that follows a double-click toggle, with the left button still down, from
        /// at once restoring and dragging the window.
        /// </summary>
        private bool ignoreNextMouseMove;
        /// <summary>
        /// Resolved on each access from the window last set by GetWindow, so GetWindow must run
        /// first; null before then.
        /// </summary>
        private Grid Header { get { return Window == null ? null : (Grid) Window.Template.FindName("Header", Window); } }
        private Button MaxRestore { get { return Window == null ? null : (Button)Window.Template.FindName("MaxRestore", Window); } }

        private void GetWindow(object sender)
        {
            // The sender is expected to sit inside the window's control template, so its
            // TemplatedParent is the window; any other sender makes the cast throw.
            Window = (Window)((FrameworkElement)sender).TemplatedParent;
        }

        private Window Window { get; set; }

        public void DragMoveWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.MiddleButton == MouseButtonState.Pressed) return;
            if (e.RightButton == MouseButtonState.Pressed) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            GetWindow(sender);
            if (!Header.IsMouseOver) return;
            // A single click on a maximised window does nothing here, as MouseMoveWindow restores
            // and drags it instead.
            if (Window.WindowState == WindowState.Maximized && e.ClickCount != 2) return;

            if (e.ClickCount == 2)
            {
                Window.WindowState = Window.WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
                ignoreNextMouseMove = true;
                return;
            }

            Window.DragMove();
        }

        public void MouseMoveWindow(object sender, MouseEventArgs e)
        {
            if (ignoreNextMouseMove)
            {
                ignoreNextMouseMove = false;
                return;
            }
            GetWindow(sender);
            // Normal windows are dragged by DragMoveWindow, so only a maximised one is handled
            // here.
            if (Window.WindowState != WindowState.Maximized) return;
            if (e.MiddleButton == MouseButtonState.Pressed) return;
            if (e.RightButton == MouseButtonState.Pressed) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (!Header.IsMouseOver) return;

            // Restores the window centred horizontally under the cursor and clamped to the virtual
            // screen, all in device-independent units. For example, with the cursor at 1800, a
            // width of 800 and a screen width of 1920, left is 1400, which would overrun, so it
            // becomes 1120.
            var mouseX = PresentationSource.FromVisual(Window).CompositionTarget.TransformFromDevice.Transform(Window.PointToScreen(Mouse.GetPosition(Window))).X;
            var width = Window.RestoreBounds.Width;
            var left = mouseX - width / 2;
            if (left < 0) left = 0;
            var maxWidth = SystemParameters.VirtualScreenWidth;
            if (left + width > maxWidth) left = maxWidth - width;

            // Pins the restored window to the top edge of the screen.
            Window.Top = 0;
            Window.Left = left;
            Window.WindowState = WindowState.Normal;
            Window.DragMove();
        }

        private void ToggleMaximized()
        {
            Window.WindowState = Window.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        public void ShellViewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marks the double-click handled so it routes no further; the maximise toggle itself
            // happens in DragMoveWindow through ClickCount.
            e.Handled = true;
            GetWindow(sender);
        }
        public void ButtonMinimiseOnClick(object sender, RoutedEventArgs e)
        {
            GetWindow(sender);
            Window.WindowState = WindowState.Minimized;
        }
        public void ButtonMaxRestoreOnClick(object sender, RoutedEventArgs e)
        {
            GetWindow(sender);
            ToggleMaximized();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            GetWindow(sender);
            Window.Close();
        }
    }
}

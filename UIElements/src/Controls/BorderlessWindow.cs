/*
 * Keeps the templated maximise/restore button in step with the window state: each state change
 * swaps the button's text and rebinds its tooltip to a resource key, and only then runs the base
 * state-change handling.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UIElements.Controls
{
    public class BorderlessWindow : Window
    {
        /// <summary>
        /// Looked up in the applied template on every access, so the template must contain a Button
        /// named MaxRestore.
        /// </summary>
        private Button MaxRestore => (Button)Template.FindName("MaxRestore", this);
        protected override void OnStateChanged(EventArgs e)
        {
            RefreshMaximiseIconState();
            base.OnStateChanged(e);
        }

        private void RefreshMaximiseIconState()
        {
            if (WindowState == WindowState.Normal)
            {
                MaxRestore.Content = "1";
                MaxRestore.SetResourceReference(ToolTipProperty, "WindowCommandsMaximiseToolTip");
            }
            else
            {
                MaxRestore.Content = "2";
                MaxRestore.SetResourceReference(ToolTipProperty, "WindowCommandsRestoreToolTip");
            }
        }
    }
}

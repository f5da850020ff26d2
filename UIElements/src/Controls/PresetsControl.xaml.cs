/*
 * Code-behind for a presets panel. Each time the preset text box becomes visible, it clears the
 * box and gives it keyboard focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UIElements.Controls
{
    /// <summary>
    /// Interaction logic for PresetsControl.xaml
    /// </summary>
    public partial class PresetsControl : UserControl
    {
        public PresetsControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Focus is queued at Render priority, so it is set after the visibility change has been
        /// processed rather than while the box is still being shown.
        /// </summary>
        private void AddPresetVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((txtPresetText != null) && (txtPresetText.Visibility == Visibility.Visible))
            {
                txtPresetText.Text = null;

                this.Dispatcher.BeginInvoke(
                    new Action(
                        () => { Keyboard.Focus(txtPresetText); }),
                        System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }
}

/*
 * Code-behind for a stone-parameters panel. It has no logic of its own besides two bindable
 * dependency properties, for markup or a parent view to set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace UIElements.Controls
{
    /// <summary>
    /// Interaction logic for StoneParametersControl.xaml
    /// </summary>
    public partial class StoneParametersControl : UserControl
    {
        /// <summary>
        /// Defaults to false and has no change callback, so any effect it has comes only from
        /// bindings or triggers that read it.
        /// </summary>
        public static readonly DependencyProperty IsWidePanelProperty =
            DependencyProperty.Register("IsWidePanel",
                                        typeof(bool),
                                        typeof(StoneParametersControl),
                                        new PropertyMetadata(false));
        public bool IsWidePanel 
        {
            get { return (bool)GetValue(IsWidePanelProperty); } 
            set { SetValue(IsWidePanelProperty, value); } 
        } 

        /// <summary>
        /// Command meant for the panel's text boxes on Enter. It defaults to null, and nothing in
        /// this class invokes it; only whatever binds to it can use it.
        /// </summary>
        public static readonly DependencyProperty TextBoxEnterCommandProperty =
            DependencyProperty.Register("TextBoxEnterCommand",
                                        typeof(ICommand),
                                        typeof(StoneParametersControl),
                                        new PropertyMetadata(null));
        public ICommand TextBoxEnterCommand
        {
            get { return (ICommand)GetValue(TextBoxEnterCommandProperty); }
            set { SetValue(TextBoxEnterCommandProperty, value); }
        }

        public StoneParametersControl()
        {
            InitializeComponent();
        }
    }
}

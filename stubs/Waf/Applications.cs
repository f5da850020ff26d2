// Stand-in for System.Waf.Applications (WPF Application Framework): commands and application information.
using System.Reflection;
using System.Windows.Input;

namespace System.Waf.Applications
{
    /// <summary>
    /// A command that runs a delegate, optionally guarded by a can-execute delegate.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public DelegateCommand(Action execute) : this(p => execute()) { }

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// Does nothing while CanExecute answers false.
        /// </summary>
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
                _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Information about the running application, read from its entry assembly.
    /// </summary>
    public static class ApplicationInfo
    {
        public static string ProductName
        {
            get
            {
                var assembly = Assembly.GetEntryAssembly();
                if (assembly == null)
                    return "";
                var product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
                return product != null ? product.Product : assembly.GetName().Name;
            }
        }
    }
}

// Stand-in for System.Waf.Foundation (WPF Application Framework): the base class of observable models.
using System.ComponentModel;

namespace System.Waf.Foundation
{
    /// <summary>
    /// Base class of the observable models: raises PropertyChanged for a property name.
    /// </summary>
    public abstract class Model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}

/*
 * Raises PropertyChanged so bindings reread a property; called from a setter, OnPropertyChanged
 * gets the setter's name through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Apiary.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Takes the name explicitly, for notifying a property other than the caller.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }
    }
}

/*
 * Holds one selectable command for data binding: a command string, the name shown for it, and a
 * selection flag that starts true. Each setter stores its value and then raises PropertyChanged
 * with the property's name, so bound views update on every assignment, even when the value is
 * unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Brarovo.Front.Api.FiskalyService
{
    class DocuCommand : INotifyPropertyChanged
    {
        private bool isSelected;
        private string command;
        private string displayName;

        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        public string Command
        {
            get { return command; }
            set { command = value; OnPropertyChanged("Command"); }
        }

        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; OnPropertyChanged("DisplayName"); }
        }

        public DocuCommand(string _com, string _dN)
        {
            IsSelected = true;
            Command = _com;
            DisplayName = _dN;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter passes its name explicitly; otherwise the CallerMemberName default supplies
        /// the caller's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion INotifyPropertyChanged
    }
}

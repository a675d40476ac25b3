/*
 * Bindable list item pairing a command string with the name shown for it, plus a selection flag.
 * Each setter stores the value and raises PropertyChanged with the property's name, so bound views
 * refresh on every assignment, including one that leaves the value unchanged. New instances start
 * selected.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Brarovo.Front.Api.FiskalyService;

internal class DocuCommand : INotifyPropertyChanged
{
    private bool isSelected;

    private string command;

    private string displayName;

    public bool IsSelected
    {
        get
        {
            return isSelected;
        }
        set
        {
            this.isSelected = value;
            OnPropertyChanged("IsSelected");
        }
    }

    public string Command
    {
        get
        {
            return command;
        }
        set
        {
            this.command = value;
            OnPropertyChanged("Command");
        }
    }

    public string DisplayName
    {
        get
        {
            return displayName;
        }
        set
        {
            this.displayName = value;
            OnPropertyChanged("DisplayName");
        }
    }

    public DocuCommand(string _com, string _dN)
    {
        IsSelected = true;
        Command = _com;
        DisplayName = _dN;
    }
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// The properties pass their names explicitly. A call from inside a property may omit the
    /// argument, and CallerMemberName then supplies the property's name.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

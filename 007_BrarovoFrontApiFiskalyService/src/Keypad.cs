/*
 * Modal touch keypad that builds a number as text in Result, starting from the owner text box's
 * content. Digit keys append up to maxLength characters, allowing one culture-specific decimal
 * separator and at most two digits after it. ESC and RETURN set ModalDialogResult to false or true
 * and close the window. Window_Closing gives control back to the owner and reports the result
 * through ClosedCallBack, after which the opener reads Result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Brarovo.Front.Api;

namespace Brarovo.Front.Api.FiskalyService;

public partial class Keypad : Window, INotifyPropertyChanged
{
    private string _result;
    private int maxLength;
    /// <summary>
    /// The first key typed replaces the owner's existing text instead of appending to it. BACK and
    /// X leave this flag set.
    /// </summary>
    private bool ownerTextExist; //flag for clear textBox on owner click

    /// <summary>
    /// Invoked without a null check when the keypad closes, so it must be assigned before then.
    /// </summary>
    internal Action<bool?> ClosedCallBack;
    private bool? ModalDialogResult;

    public string Result
    {
        get { return _result; }
        private set
        {
            _result = value;
            OnPropertyChanged(nameof(Result));
        }
    }

    /// <summary>
    /// _maxLength caps Result at 9 characters by default, and DateTimeSelector passes 2 or 4.
    /// </summary>
    internal Keypad(TextBox owner, Window wndOwner, string text = "", bool disableComma = false, int _maxLength = 9)
    {
        InitializeComponent();
        maxLength = _maxLength;
        Closing += Window_Closing;
        if (disableComma)
        {
            DotComma.Visibility = Visibility.Collapsed;
        }

        // The key shows the current culture's separator, such as "," or ".", even when it is
        // hidden, and the input checks below compare against this text.
        DotComma.Content = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;

        Owner = wndOwner;
        lblDescription.Content = text;

        DataContext = this;
        Result = owner.Text;
        
        if(!string.IsNullOrEmpty(owner.Text))
        {
            ownerTextExist = true;
        }
    }

    private void button_Click(object sender, RoutedEventArgs e)
    {
        Button btn = sender as Button;
        switch (btn.CommandParameter.ToString())
        {
            case "ESC":
                ModalDialogResult = false;
                Close();
                break;
            case "X":
                Result = string.Empty;
                break;
            case "RETURN":
                ModalDialogResult = true;
                Close();
                break;
            case "BACK":
                if (Result.Length > 0)
                {
                    Result = Result.Remove(Result.Length - 1);
                }

                break;
            default:
                if (ownerTextExist)
                {
                    Result = string.Empty;
                    ownerTextExist = false;
                }

                // Ignores a second separator, and ignores any key once the separator plus what
                // follows it is longer than two characters. With "." as separator, "12.3" still
                // accepts a digit, while "12.34" gives ".34" of length 3 and is blocked.
                if ((btn.Content.ToString().Equals(DotComma.Content.ToString()) && Result.ToCharArray().Count(c => c == DotComma.Content.ToString()[0]) > 0) ||
                    (Result.Contains(DotComma.Content.ToString()) && Result.Substring(Result.IndexOf(DotComma.Content.ToString()), Result.Length - Result.IndexOf(DotComma.Content.ToString())).Length > 2))
                {
                    break;
                }

                // Keys past maxLength are dropped, the separator included.
                if (Result.Length < maxLength)
                {
                    Result += btn.Content;
                }

                break;
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string info)
    {
        PropertyChanged?.Invoke(this, new(info));
    }

    /// <summary>
    /// Runs once: it disables the keypad window, re-enables and shows the owner, and reports
    /// ModalDialogResult, which is null if neither ESC nor RETURN closed the keypad. It then
    /// returns focus to the owner.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        Closing -= Window_Closing;
        
        var htemp = new System.Windows.Interop.WindowInteropHelper(this);
        IntPtr dTimepointer = htemp.Handle;
        var h = new System.Windows.Interop.WindowInteropHelper(Owner);
        IntPtr parentPointer = h.Handle;
        
        PluginHelpers.Debug(PluginContext.Log, $"Keypad pointer :{dTimepointer}");
        PluginHelpers.Debug(PluginContext.Log, $"Parent pointer :{parentPointer}");
        
        WindowHelpers.EnableWindow(dTimepointer, false);
        WindowHelpers.EnableWindow(parentPointer, true);
        WindowHelpers.ShowWindow(parentPointer, 4);

        ClosedCallBack.Invoke(ModalDialogResult);
        Owner.Focus();
        Owner.Topmost = true; // Sets the owner back to top
        Topmost = false;
    }
}

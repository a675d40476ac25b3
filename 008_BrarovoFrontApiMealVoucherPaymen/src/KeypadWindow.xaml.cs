/*
 * A numeric keypad dialog that builds a string in Result from button presses and raises
 * PropertyChanged so the bound view stays current. Each button's CommandParameter picks the
 * action: ESC clears and closes, X clears, RETURN closes keeping the value, BACK deletes the last
 * character, and any other value appends the button's Content under separator, decimal and length
 * limits. On closing, the window's handle is passed to WindowHelpers.EnableWindow with false and
 * Topmost is turned off.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public partial class KeypadWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Caps the total characters in Result, separator included; the default is 9.
        /// </summary>
        private readonly int maxLength;
        private bool ownerTextExist = false;

        private string _result;
        public string Result
        {
            get => _result;
            private set
            {
                _result = value;
                OnPropertyChanged("Result");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
        internal KeypadWindow(string text = "", bool disableComma = false, int _maxLength = 9)
        {
            InitializeComponent();
            maxLength = _maxLength;
            Closing += Window_Closing;
            if (disableComma)
            {
                DotComma.Visibility = Visibility.Collapsed;
            }

            // Starting from an empty string, not null, lets the Length, Contains and Remove calls
            // in button_Click run on the first press.
            Result = string.Empty;

            // The separator comes from the current culture, so the checks in button_Click compare
            // against "," or "." to match the user's locale.
            DotComma.Content = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            lblDescription.Content = text;
            DataContext = this;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            var cmdparam = (sender as Button);
            switch (cmdparam.CommandParameter.ToString())
            {
                case "ESC":
                    // ESC discards the entry before closing, whereas RETURN closes and leaves
                    // Result for the caller.
                    Result = string.Empty;
                    Close();
                    break;
                case "X":
                    Result = string.Empty;
                    break;
                case "RETURN":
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
                    // A second separator press is ignored once Result already holds one.
                    if (cmdparam.Content.ToString().Equals(DotComma.Content.ToString())
                        && Result.ToCharArray().Count(c => c == DotComma.Content.ToString()[0]) > 0)
                    {
                        break;
                    }
                    if (Result.Contains(DotComma.Content.ToString()))
                    {
                        // The substring runs from the separator to the end, so "12.34" gives ".34"
                        // (length 3) and blocks further digits, allowing at most two decimals.
                        if (Result.Substring(Result.IndexOf(DotComma.Content.ToString()), Result.Length - Result.IndexOf(DotComma.Content.ToString())).Length > 2)
                        {
                            break;
                        }
                    }
                    if (Result.Length < maxLength)
                    {
                        Result += cmdparam.Content.ToString();
                    }
                    break;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unsubscribing keeps this cleanup from running more than once.
            Closing -= Window_Closing;
            var windowHandl = new WindowInteropHelper(this).Handle;

            if (PluginHelpers.Config.DebugMode)
            {
                PluginContext.Log.Info($"Keypad pointer :{windowHandl}");
            }

            WindowHelpers.EnableWindow(windowHandl, false);
            this.Topmost = false;
        }
    }
}

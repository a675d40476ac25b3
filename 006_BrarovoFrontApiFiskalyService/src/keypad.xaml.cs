/*
 * Numeric keypad window that edits Result one key at a time, starting from the owner's text. Keys
 * append up to maxLength characters, with at most one decimal separator and at most two digits
 * after it. RETURN and ESC close with true and false; Window_Closing re-enables the owner and
 * reports that outcome through ClosedCallBack, after which the caller reads Result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading;

namespace Brarovo.Front.Api.FiskalyService
{
	public partial class Keypad : Window, INotifyPropertyChanged
    {
        private string _result;
        private int maxLength;
        private bool ownerTextExist;
        private bool debugMode;
        /// <summary>
        /// Invoked from Window_Closing, so it must be set before the window closes.
        /// </summary>
        internal Action<bool?> ClosedCallBack;
        private bool? ModalDialogResult;

        public string Result
        {
            get
            {
                return _result;
            }
            private set
            {
                _result = value;
                OnPropertyChanged("Result");
            }
        }

        internal Keypad(TextBox owner, Window wndOwner, bool _debugMode, string text = "", bool disableComma = false, int _maxLength = 9 )
		{
            debugMode = _debugMode;
            this.InitializeComponent();
            maxLength = _maxLength;
            Closing += new CancelEventHandler(Window_Closing);
            if (disableComma) DotComma.Visibility = Visibility.Collapsed;
            // The separator key shows the current culture's decimal separator, and the checks
            // below compare key content against it.
            DotComma.Content = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            Owner = wndOwner;
            lblDescription.Content = text;
            DataContext = this;
            Result = owner.Text;
            if (!string.IsNullOrEmpty(owner.Text)) ownerTextExist = true;
        }

		private void button_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;

			switch (button.CommandParameter.ToString())
			{
				case ("ESC"):
                    this.ModalDialogResult = false;
                    this.Close();
					break;

				case ("X"):
					Result = string.Empty;
					break;

				case ("RETURN"):
                    this.ModalDialogResult = true;
                    this.Close();
                    break;

				case ("BACK"):
                    if (Result.Length > 0) Result = Result.Remove(Result.Length - 1);
                    break;

				default:
                    // The first content key after opening with existing text clears it, so typing
                    // replaces the old value instead of appending to it.
                    if (ownerTextExist) { Result = string.Empty; ownerTextExist = false; }
					// A second separator is dropped: the separator key passes only while Result
					// contains none.
					if (!button.Content.ToString().Equals(DotComma.Content.ToString()) ||
                        Result.ToCharArray().Count(c => c == DotComma.Content.ToString()[0]) <= 0)
					{
						// Stops input once two digits follow the separator: for "12,34" the tail
						// ",34" has length 3, while "12,3" still accepts one more digit.
						if (!(Result.Contains(DotComma.Content.ToString()) && Result.Substring(Result.IndexOf(DotComma.Content.ToString()), Result.Length - Result.IndexOf(DotComma.Content.ToString())).Length > 2))
						{
							// maxLength counts every character, the separator included; it
							// defaults to 9.
							if (Result.Length < maxLength) Result += button.Content.ToString(); 
						}
					}
					break;
			}
		}

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string info)
        {

            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Closing -= new CancelEventHandler(Window_Closing);

            var currentWindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var parentWindowHandle = new System.Windows.Interop.WindowInteropHelper(Owner).Handle;

            PluginHelpers.Debug(PluginContext.Log, $"Keypad pointer :{currentWindowHandle}", debugMode);
            PluginHelpers.Debug(PluginContext.Log, $"Parent pointer :{parentWindowHandle}", debugMode);

            WindowHelpers.EnableWindow(currentWindowHandle, false);
            WindowHelpers.EnableWindow(parentWindowHandle, true);
            WindowHelpers.ShowWindow(parentWindowHandle, Convert.ToUInt32(WindowShowStyle.ShowNoActivate));

            ClosedCallBack(ModalDialogResult);
            Owner.Focus();
            Owner.Topmost = true;
            Topmost = false;
        }
    }
}

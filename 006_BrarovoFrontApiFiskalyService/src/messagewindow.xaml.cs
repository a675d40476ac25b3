/*
 * Shows an error message under a fixed title in a window whose button handler closes it whatever
 * was pressed. On closing, the handler unsubscribes itself, disables this window, re-enables the
 * owner and gives it focus and topmost. Unlike Keypad and DateTimeSelector, it reports no result
 * to a callback.
 */
using System.Windows;

namespace Brarovo.Front.Api.FiskalyService
{
	public partial class MessageWindow : Window
	{
        private bool debugMode;
        internal MessageWindow (string errorMessage, Window wndOwner, bool _debugMode)
		{
			this.InitializeComponent();

            debugMode = _debugMode;

            Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);

            Owner = wndOwner;
            DataContext = this;
            // The same title text is shown for every message.
            lblName.Content = "Fiskaly Service (V2Sign)";
            tbNotify.Text = errorMessage;
        }

		private void button_Click(object sender, RoutedEventArgs e)
		{
            this.Close();
		}

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Closing -= new System.ComponentModel.CancelEventHandler(Window_Closing);

            var currentWindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var parentWindowHandle = new System.Windows.Interop.WindowInteropHelper(Owner).Handle;

            PluginHelpers.Debug(PluginContext.Log, $"MessageWindow pointer :{currentWindowHandle}", debugMode);
            PluginHelpers.Debug(PluginContext.Log, $"CorrectionWindow pointer :{parentWindowHandle}", debugMode);

            WindowHelpers.EnableWindow(currentWindowHandle, false);
            WindowHelpers.EnableWindow(parentWindowHandle, true);

            Owner.Focus();
            Owner.Topmost = true;
            Topmost = false;
        }
    }
}

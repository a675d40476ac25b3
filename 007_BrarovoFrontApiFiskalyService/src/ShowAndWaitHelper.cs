using System.Windows;
using System.Windows.Threading;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    /// Shows a window without making it modal and waits, pumping messages, until it is closed.
    /// </summary>
    internal sealed class ShowAndWaitHelper
    {
        private readonly Window window;

        public ShowAndWaitHelper(Window window)
        {
            this.window = window;
        }

        public void ShowAndWait()
        {
            var frame = new DispatcherFrame();
            window.Closed += (sender, args) => frame.Continue = false;
            window.Show();
            Dispatcher.PushFrame(frame);
        }
    }
}

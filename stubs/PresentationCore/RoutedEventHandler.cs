// Stand-in for WPF's PresentationCore on Mono, which has no WPF (see ../PresentationFramework/Window.cs): the routed
// event handler type, which the compiler gives the cached field of an empty window event lambda. No members.
namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
    }
}

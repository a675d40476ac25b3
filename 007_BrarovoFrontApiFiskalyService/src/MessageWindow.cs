/*
 * Modal notice window that shows a message text under a fixed caption and closes when any button
 * is pressed. Window_Closing runs once: it disables this window, re-enables the owner window and
 * brings it back to focus and the top. Unlike the other dialogs, it reports no result.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.FiskalyService;
public partial class MessageWindow : Window
{
    internal MessageWindow(string errorMessage, Window wndOwner)
    {
        InitializeComponent();

        Closing += Window_Closing;

        Owner = wndOwner;
        DataContext = this;

        lblName.Content = $"Fiskaly Service (V2Sign)";
        tbNotify.Text = errorMessage;
    }

    /// <summary>
    /// Every button closes the window, whatever its parameter.
    /// </summary>
    private void button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        Closing -= Window_Closing;
        var htemp = new System.Windows.Interop.WindowInteropHelper(this);
        IntPtr dTimepointer = htemp.Handle;
        var h = new System.Windows.Interop.WindowInteropHelper(Owner);
        IntPtr parentPointer = h.Handle;
        
        PluginHelpers.Debug(PluginContext.Log, $"MessageWindow pointer :{dTimepointer}");
        PluginHelpers.Debug(PluginContext.Log, $"CorrectionWindow pointer :{parentPointer}");
        
        WindowHelpers.EnableWindow(dTimepointer, false);
        WindowHelpers.EnableWindow(parentPointer, true);
        
        Owner.Focus();
        Owner.Topmost = true; // Sets the owner back to top
        Topmost = false;
    }
}

/*
 * Backs a keypad that closes on the first key. Key parses the key into KeyPressed and raises
 * CloseRequest, while Cancel raises it with KeyPressed left null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public partial class KeypadWindow2Controller : ObservableObject, IDisposable, ICloseable
    {
        public KeypadWindow2Controller(KeypadWindowRequest request)
        {
            this.HeaderMessage = request.HeaderMessage;
        }

        #region ICloseable members

        public event EventHandler CloseRequest;

        #endregion

        #region IDisposable members

        public void Dispose()
        {
        }

        #endregion

        protected void RaiseCloseRequest()
        {
            CloseRequest?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand]
        private void Key(string key)
        {
            PluginContext.Log.Info(key);
            // Convert.ToInt16 parses the key text, so "7" gives 7; text that is not a whole number
            // throws FormatException before the close is raised.
            KeyPressed = Convert.ToInt16(key);
            RaiseCloseRequest();
        }

        [RelayCommand]
        private void Cancel()
        {
            RaiseCloseRequest();
        }

        [ObservableProperty]
        private string _headerMessage;
        /// <summary>
        /// This is nullable so that a cancelled window can be told apart from a pressed key.
        /// </summary>
        [ObservableProperty]
        private int? _keyPressed;
    }

}

/*
 * Builds a decimal amount as text from keypad presses and signals when the window should close.
 * The culture settings read in the constructor drive Key: digits and the separator extend SumText,
 * and once the fractional part reaches the culture's currency digit count, Key converts the text
 * to Sum and raises CloseRequest itself. Ok converts and closes at any time, while Cancel closes
 * without changing Sum.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public partial class KeypadWindow1Controller : ObservableObject, IDisposable, ICloseable
    {

        public KeypadWindow1Controller()
        {
            // Key compares each pressed key with this exact string, so the separator key must send
            // the culture's own separator.
            this.DotOrComma = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Typing this many digits after the separator ends entry without Ok; with 2, typing
            // "12.34" closes the window.
            this.MaxNumberAfterDot = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyDecimalDigits;

            this.SumText = "0";
            this.Sum = 0;
            this.OkButtonIsEnabled = false;
        }

        public KeypadWindow1Controller(KeypadWindowRequest request)
            : this()
        {
            this.HeaderMessage = request.HeaderMessage;
            this.DotOrCommaIsEnabled = request.DotOrCommaIsEnabled;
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
            // "X" resets to "0" and still runs the checks below, which turn Ok off.
            if (key == "X")
            {
                SumText = "0";
                Sum = 0;
            }
            else
            {
                //Проверяем, если не точка
                if (!key.Equals(this.DotOrComma))
                {
                    //проверка первого сивола
                    if (SumText.Equals("0"))
                    {
                        SumText = key;
                    }
                    else
                    {
                        SumText = SumText + key;
                    }
                }
            }

            // Нажали точку.
            // Если до этого в строке точки небыло, то добавляем
            if (key.Equals(this.DotOrComma) && SumText.IndexOf(this.DotOrComma) == -1)
            {
                SumText = SumText + this.DotOrComma;
            }
            // Проверка на то, сколько ввели символов
            string[] splitedSum = SumText.Split(this.DotOrComma[0]);
            // With "." and 2 digits, pressing "5", ".", "2", "5" builds "5.25", so Sum becomes
            // 5.25 and the window is asked to close.
            if (splitedSum.Length > 1 && splitedSum[1].Length == MaxNumberAfterDot)
            {
                Sum = Convert.ToDecimal(SumText);
                RaiseCloseRequest();
                return;
            }

            // Ok stays off only while the text is exactly "0".
            if (SumText.Equals("0"))
            {
                OkButtonIsEnabled = false;
            }
            else
            {
                OkButtonIsEnabled = true;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Sum is not updated here, so it keeps its last value, which is 0 right after
            // construction.
            RaiseCloseRequest();
        }

        [RelayCommand]
        private void Ok()
        {
            Sum = Convert.ToDecimal(SumText);
            RaiseCloseRequest();
        }

        [ObservableProperty]
        private string _headerMessage;
        [ObservableProperty]
        private decimal?  _sum;
        [ObservableProperty]
        private string _dotOrComma;
        [ObservableProperty]
        private bool _dotOrCommaIsEnabled;
        [ObservableProperty]
        private string _sumText;
        [ObservableProperty]
        private bool _okButtonIsEnabled;
        
        private int MaxNumberAfterDot;
    }
}

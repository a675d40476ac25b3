/*
 * Code-behind for a keypad dialog that receives its view model from the caller and copies the
 * entered sum into Result when the view model asks to close.
 */
using System.Windows;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    public partial class KeypadWindow1 : Window
    {
        readonly public KeypadWindowResponse Result = new KeypadWindowResponse();


        public KeypadWindow1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This must be called before the window is shown. If the window closes without
        /// CloseRequest firing, Result.Number keeps its default.
        /// </summary>
        public void AddExternalProperties(KeypadWindowRequest request)
        {
            _viewModel = new KeypadWindow1Controller(request);

            DataContext = _viewModel;

            _viewModel.CloseRequest += (sender, e) =>
            {
                Result.Number = _viewModel.Sum;
                Close();
            };
        }

        private KeypadWindow1Controller _viewModel;
    }
}

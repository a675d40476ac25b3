/*
 * Shows the second keypad and copies its pressed key into Result on close. AddExternalProperties
 * must run before the window is shown, because it creates the controller and sets DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.MealVoucherPaymentPlugin
{
    /// <summary>
    /// Логика взаимодействия для KeypadWindow2.xaml
    /// </summary>
    public partial class KeypadWindow2 : Window
    {
        public readonly KeypadWindowResponse Result = new KeypadWindowResponse();

        private KeypadWindow2Controller _viewModel;

        public KeypadWindow2()
        {
            InitializeComponent();
        }

        public void AddExternalProperties(KeypadWindowRequest request)
        {
            _viewModel = new KeypadWindow2Controller(request);
            DataContext = _viewModel;
            _viewModel.CloseRequest += (sender, e) =>
            {
                // After Cancel, KeyPressed is still null, so Result.Number stays null.
                Result.Number = _viewModel.KeyPressed;
                Close();
            };
        }
    }
}

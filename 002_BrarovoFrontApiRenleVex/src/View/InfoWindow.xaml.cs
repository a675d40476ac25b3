using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.RenleVex.View
{
	/// <summary>
	/// Interaction logic for InfoWindow.xaml
	/// </summary>
	public partial class InfoWindow : Window
	{
		/// <summary>
		/// The named parts BtnTab and Frame come from the XAML.
		/// </summary>
		public InfoWindow()
		{
			InitializeComponent();
		}
	}
}

using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;
using Brarovo.Front.Api.RenleVex.Data;

namespace Brarovo.Front.Api.RenleVex.View
{
	/// <summary>
	/// Dependency properties let the XAML bind to these values; they must be set on the UI thread
	/// that created the model.
	/// </summary>
	public sealed class WindowModel : DependencyObject
	{
		private readonly ObservableCollection<string> tickets = new ObservableCollection<string>();

		public string TSSummary
		{
			get => (string)GetValue(TSSummaryProperty);
			set => SetValue(TSSummaryProperty, value);
		}

		public string SumInfo
		{
			get => (string)GetValue(SumInfoProperty);
			set => SetValue(SumInfoProperty, value);
		}

		public string ChangeInfo
		{
			get => (string)GetValue(ChangeInfoProperty);
			set => SetValue(ChangeInfoProperty, value);
		}

		public double ItemHeight
		{
			get => (double)GetValue(ItemHeightProperty);
			set => SetValue(ItemHeightProperty, value);
		}

		public double ItemWidth
		{
			get => (double)GetValue(ItemWidthProperty);
			set => SetValue(ItemWidthProperty, value);
		}

		public bool ShowChange
		{
			get => (bool)GetValue(ShowChangeProperty);
			set => SetValue(ShowChangeProperty, value);
		}

		public bool ShowTotal
		{
			get => (bool)GetValue(ShowTotalProperty);
			set => SetValue(ShowTotalProperty, value);
		}

		/// <summary>
		/// Observable so the ItemsControl updates as tickets are cleared and added.
		/// </summary>
		public ObservableCollection<string> Tickets => tickets;

		// Using a DependencyProperty as the backing store for TSSummary.  This enables animation, styling, binding, etc...
		private static readonly DependencyProperty TSSummaryProperty = DependencyPropertyHelper<WindowModel>.Register(o => o.TSSummary);

		// Using a DependencyProperty as the backing store for SumInfo.  This enables animation, styling, binding, etc...
		private static readonly DependencyProperty SumInfoProperty = DependencyPropertyHelper<WindowModel>.Register(o => o.SumInfo);

		// Using a DependencyProperty as the backing store for ChangeInfo.  This enables animation, styling, binding, etc...
		private static readonly DependencyProperty ChangeInfoProperty = DependencyPropertyHelper<WindowModel>.Register(o => o.ChangeInfo);

		// Using a DependencyProperty as the backing store for ItemHeight.  This enables animation, styling, binding, etc...
		private static readonly DependencyProperty ItemHeightProperty = DependencyPropertyHelper<WindowModel>.Register(o => o.ItemHeight);

		// Using a DependencyProperty as the backing store for ItemWidth.  This enables animation, styling, binding, etc...
		private static readonly DependencyProperty ItemWidthProperty = DependencyPropertyHelper<WindowModel>.Register(o => o.ItemWidth);

		// Using a DependencyProperty as the backing store for ShowChange.  This enables animation, styling, binding, etc...
		private static readonly DependencyProperty ShowChangeProperty = DependencyPropertyHelper<WindowModel>.Register(o => o.ShowChange);

		// Using a DependencyProperty as the backing store for ShowTotal.  This enables animation, styling, binding, etc...
		private static readonly DependencyProperty ShowTotalProperty = DependencyPropertyHelper<WindowModel>.Register(o => o.ShowTotal);
	}

	/// <summary>
	/// Visible only when every bool value is true; non-bool values, such as a null IsChecked, are
	/// ignored, and no bools at all gives Visible.
	/// </summary>
	public sealed class MultiBoolToVisibilityConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// A ToggleButton IsChecked of null is not a bool and so does not hide the text.
			return values.OfType<bool>().All(b => b) ? Visibility.Visible : Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}

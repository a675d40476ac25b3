/*
 * Lets the user search archived fiscal documents by a date range, an optional TSE number or order
 * number, and one or more ticked operation types, then pick one to reprint. Tapping a date or
 * number box opens a modal picker whose result is written back into that box, and errors are shown
 * through the same modal pattern. The search click checks the dates, builds a Dynamic LINQ filter
 * string from the filled boxes and ticked operations, and fills the grid from
 * PluginHelpers.DBArchive.Cheques. A print button loads the chosen record's stored XML into
 * ResultXElement and closes the window, leaving the document in that field afterwards.
 */
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Xml.Linq;
using System.Xml.Serialization;
using static System.FormattableString;
using static Brarovo.Front.Api.FiskalyService.ShiftControl.EnumOperationType;
using Brarovo.Front.Api.FiskalyService.Settings;
using PrintDialog = System.Windows.Controls.PrintDialog;
using System.Windows.Input;
using System.Windows.Markup;

namespace Brarovo.Front.Api.FiskalyService
{
	/// <summary>
	///     Логика взаимодействия для SearchWindow.xaml
	/// </summary>
	public partial class SearchWindow : INotifyPropertyChanged
	{
		/// <summary>
		/// Null until a print button finds its record; either print handler sets it just before
		/// closing, while the close button leaves it as it is.
		/// </summary>
		public XElement ResultXElement;

		ObservableCollection<DocuCommand> enumCreateDocumentCommands { get; set; }

		/// <summary>
		/// Re-read from lvOperations.ItemsSource on every search click, so it reflects the list as
		/// it stands at that moment.
		/// </summary>
		internal ObservableCollection<DocuCommand> EnumCreateDocumentCommands
		{
			get { return enumCreateDocumentCommands; }
			set { OnPropertyChanged("EnumCreateDocumentCommands"); enumCreateDocumentCommands = value; }
		}

		private ObservableCollection<Cheques> fiscalDocuments;

		internal ObservableCollection<Cheques> Cheques
		{
			get { return fiscalDocuments; }
			set { OnPropertyChanged("Cheques"); fiscalDocuments = value; }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		internal SearchWindow()
		{
			// One entry per EnumOperationType value, with the value's name passed as both
			// constructor arguments; the search later puts each ticked entry's Command into the
			// filter.
			var enumList = new ObservableCollection<DocuCommand>();
			// DataContext is set before InitializeComponent so that bindings declared in the XAML
			// resolve against this window as it loads.
			DataContext = this;
			foreach (var enumCr in Enum.GetValues(typeof(EnumOperationType)).Cast<EnumOperationType>().ToList())
			{
				enumList.Add(new DocuCommand(enumCr.ToString(), enumCr.ToString()));
			}
			InitializeComponent();
			lvOperations.ItemsSource = enumList;
			// Defaults cover today from midnight to the last second, in the same dd-MM-yyyy
			// HH:mm:ss layout that btnSend_Click parses with TryParseExact; any other layout here
			// would make every search fail the date check.
			tbFirstDateTime.Text = DateTime.Now.ToString("dd-MM-yyyy 00:00:00");
			tbLastDateTime.Text = DateTime.Now.ToString("dd-MM-yyyy 23:59:59");
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		
		/// <summary>
		/// Opens a DateTimeSelector for the tapped box, passing the box's Tag, and waits for it to
		/// close; only a true result from ClosedCallBack copies the selector's Result into the box,
		/// so cancelling keeps the old text.
		/// </summary>
		private void tbDate_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			bool? ModalDialogResult = null;
			var txtBox = sender as TextBox;
			var keypadWindow = new DateTimeSelector(txtBox, this, (string)txtBox.Tag)
			{
				Topmost = true,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center,
				WindowStyle = WindowStyle.None,
				ShowActivated = true,
			};

			keypadWindow.ClosedCallBack += (p) =>
			{
				ModalDialogResult = p;
			};

			// The parent handle is read before showing; on Loaded this window is disabled and the
			// picker enabled and brought forward, so input goes only to the picker while it is
			// open.
			var windowParentHandle = new WindowInteropHelper(this).Handle;
		
			keypadWindow.Loaded += (o, es) =>
			{
				WindowHelpers.EnableWindow(windowParentHandle, false);

				var keyPadWindowHandle = new WindowInteropHelper(keypadWindow).Handle;
				WindowHelpers.EnableWindow(keyPadWindowHandle, true);

				PluginHelpers.Debug(PluginContext.Log, string.Format($"SearchWindow pointer :{windowParentHandle}"));
				PluginHelpers.Debug(PluginContext.Log, string.Format($"DateTimeSelector pointer :{keyPadWindowHandle}"));
				WindowHelpers.SetForegroundWindow(keyPadWindowHandle);
			};

			// ShowAndWait blocks this handler until the picker closes, which is why
			// ModalDialogResult, set by the callback, can be tested right after it.
			new ShowAndWaitHelper(keypadWindow).ShowAndWait();
			if (ModalDialogResult == true)
			{
				txtBox.Text = keypadWindow.Result;
			}
		}

		/// <summary>
		/// Same modal flow as the date picker, but with a Keypad for numeric boxes.
		/// </summary>
		private void tb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			bool? ModalDialogResult = null;
			var txtBox = sender as TextBox;
			var keypadWindow = new Keypad(txtBox, this, (string)txtBox.Tag, true, 9)
			{
				Topmost = true,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center,
				WindowStyle = WindowStyle.None,
				ShowActivated = true,
			};

			keypadWindow.ClosedCallBack += (p) =>
			{
				ModalDialogResult = p;
			};

			var handledWindow = new WindowInteropHelper(keypadWindow);

			var windowParentHandle = new WindowInteropHelper(this).Handle;

			keypadWindow.Loaded += (o, es) =>
			{
				WindowHelpers.EnableWindow(windowParentHandle, false);

				var keyPadWindowHandle = new WindowInteropHelper(keypadWindow).Handle;
				WindowHelpers.EnableWindow(keyPadWindowHandle, true);

				PluginHelpers.Debug(PluginContext.Log, string.Format($"DateTime pointer :{windowParentHandle}"));
				PluginHelpers.Debug(PluginContext.Log, string.Format($"Keypad pointer :{keyPadWindowHandle}"));
				WindowHelpers.SetForegroundWindow(keyPadWindowHandle);

			};

			new ShowAndWaitHelper(keypadWindow).ShowAndWait();
			if (ModalDialogResult == true)
			{
				// The result is kept only if it parses as an int, so "0042" is written back as
				// "42" and non-numeric input clears the box.
				if (int.TryParse(keypadWindow.Result, out var result))
				{
					txtBox.Text = $"{result}";
				}
				else
				{
					txtBox.Text = string.Empty;
				}
			}
		}

		/// <summary>
		///		Отображает указанное сообщение в окне ошибок
		/// </summary>
		private void ShowErrorMessage(string errorMessage)
		{
			// Uses the same disable-parent, foreground and ShowAndWait pattern as the pickers, so
			// the caller resumes only after the message is dismissed.
			var window = new MessageWindow(errorMessage, this)
			{
				Topmost = true,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center,
				WindowStyle = WindowStyle.None,
				ShowActivated = true
			};

			var windowParentHandle = new WindowInteropHelper(this).Handle;

			window.Loaded += (o, e) =>
			{
				WindowHelpers.EnableWindow(windowParentHandle, false);

				var subWindowHandle = new WindowInteropHelper(window).Handle;
				WindowHelpers.EnableWindow(subWindowHandle, true);

				PluginHelpers.Debug(PluginContext.Log, string.Format($"SearchWindow pointer :{windowParentHandle}"));
				PluginHelpers.Debug(PluginContext.Log, string.Format($"DateTimeSelector pointer :{subWindowHandle}"));
				WindowHelpers.SetForegroundWindow(subWindowHandle);
			};

			new ShowAndWaitHelper(window).ShowAndWait();
		}

		/// <summary>
		///     Отправляет запрос на поиск данных по заданному критерию и отображает результаты
		/// </summary>
		private void btnSend_Click(object sender, RoutedEventArgs e)
		{
			var errorMsg = string.Empty;
			var fdate = DateTime.MinValue;
			var ldate = DateTime.MinValue;

			// Both boxes must match dd-MM-yyyy HH:mm:ss exactly; if either fails, the wrong-dates
			// message is added and the search stops.
			var isParsedFirst = DateTime.TryParseExact(tbFirstDateTime.Text, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out fdate);
			var isParsedLast = DateTime.TryParseExact(tbLastDateTime.Text, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out ldate);
			PluginHelpers.Debug(PluginContext.Log, $"BtnSend clicked.");

			if (isParsedFirst && isParsedLast)
			{
				if (fdate > ldate)
				{
					errorMsg += Language.EM_WrongDatesOrTimesOfFirstAndLastOperations;
				}

				// A first value at midnight allows a last value up to exactly 35 days later; one
				// second more adds the range message, which can be joined to the order message
				// above.
				if (fdate.AddDays(35) < ldate)
				{
					errorMsg += Language.EM_WrongDatesMoreThan30Days;
				}
			}
			else
			{
				errorMsg += Language.EM_WrongDatesOrTimesOfFirstAndLastOperations;
			}
			PluginHelpers.Debug(PluginContext.Log, $"Date compared");
			if (!string.IsNullOrEmpty(errorMsg))
			{
				ShowErrorMessage(errorMsg);
				return;
			}
			PluginHelpers.Debug(PluginContext.Log, $"Start create searchCriteria");
			var searchCriteria = new StringBuilder();
			PluginHelpers.Debug(PluginContext.Log, $"Start create searchCriteria1");
			PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
			PluginHelpers.Debug(PluginContext.Log, $"Before fiscalId ");
			// The optional id part: the TSE number becomes parameter @0, bound to tbTSENumber.Text
			// in the Where call below, while the order number is inlined as an integer; with both
			// filled and order 12 the part reads " (TseNumber.Equals(@0) || OrderNumber == 12 )",
			// so matching either passes.
			if(!string.IsNullOrEmpty(tbTSENumber.Text)|| !string.IsNullOrEmpty(tbOrderNumber.Text))
			{
				searchCriteria.Append(" (");
				PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
				if (!string.IsNullOrEmpty(tbTSENumber.Text))
				{
					searchCriteria.Append("TseNumber.Equals(@0)"); 
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
				}

				if (!string.IsNullOrEmpty(tbTSENumber.Text) && !string.IsNullOrEmpty(tbOrderNumber.Text))
				{
					searchCriteria.Append(" || "); 
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
				}

				if (!string.IsNullOrEmpty(tbOrderNumber.Text))
				{
					// A non-numeric order number fails TryParse and leaves orderNumber at 0, so
					// the filter then looks for order 0.
					int.TryParse(tbOrderNumber.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderNumber);
					searchCriteria.Append("OrderNumber == " + orderNumber.ToString(CultureInfo.InvariantCulture) + " ");
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
				}

				if (!string.IsNullOrEmpty(tbTSENumber.Text) || !string.IsNullOrEmpty(tbOrderNumber.Text))
				{
					searchCriteria.Append(")");
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
				}
			}
			PluginHelpers.Debug(PluginContext.Log, $"After fiscalId ");
			PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
			PluginHelpers.Debug(PluginContext.Log, $"Create List<iterator> ");
			EnumCreateDocumentCommands = lvOperations.ItemsSource as ObservableCollection<DocuCommand>;
			// A null ItemsSource only logs a warning and ends the search without a message to the
			// user.
			if (EnumCreateDocumentCommands == null)
			{
				PluginContext.Log.Warn($"EnumCreateDocumentCommands is empty");
				return;
			}
			PluginHelpers.Debug(PluginContext.Log, EnumCreateDocumentCommands);

			var selectedOperations = EnumCreateDocumentCommands.Where(s => s.IsSelected).ToList();
			PluginHelpers.Debug(PluginContext.Log, selectedOperations);
			// At least one operation must be ticked; otherwise an error is shown and nothing is
			// queried.
			if (selectedOperations.Count() == 0)
			{
				ShowErrorMessage(Language.EM_OperationNotSelected);
				return;
			}
			PluginHelpers.Debug(PluginContext.Log, $"Finished List<iterator> ");
			// Joins the operation part with && when an id part exists, otherwise opens it
			// directly; ticking A and B appends " && (Operation == \"A\" || Operation == \"B\")".
			if (searchCriteria.Length > 0)
			{
				searchCriteria.Append(" && (");
			}
			else
			{
				searchCriteria.Append(" (");
			}
			PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
			PluginHelpers.Debug(PluginContext.Log, $"Start operation generator ");
			for (var i = 0; i < selectedOperations.Count; i++)
			{
				searchCriteria.Append("Operation == \"" + selectedOperations[i].Command + "\"");

				if (i != selectedOperations.Count - 1)
				{
					searchCriteria.Append(" || ");
				}
				else
				{
					searchCriteria.Append(")");
				}
				PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
			}
			PluginHelpers.Debug(PluginContext.Log, $"Finished operation generator ");

			PluginHelpers.Debug(PluginContext.Log, string.Format($"SearchCriteria created {searchCriteria}"));
			
			if (searchCriteria.Length > 0)
			{
				// A document is kept if its start or its finish time lies inside the range, so one
				// that only crosses an edge still appears; results are newest first by StartTime,
				// and the dynamic string then narrows them with tbTSENumber.Text supplied as @0.
				var fiscalDocs = PluginHelpers.DBArchive.Cheques.OrderByDescending(s => s.StartTime)
					.Where(dt =>(dt.StartTime >= fdate && dt.StartTime <= ldate || dt.FinishTime >= fdate && dt.FinishTime <= ldate))
					.AsQueryable().Where(searchCriteria.ToString(), tbTSENumber.Text);

				// When nothing matches, the grid keeps its previous contents rather than being
				// cleared.
				if (fiscalDocs.Any())
				{
					PluginHelpers.Debug(PluginContext.Log, string.Format($"Found data by search criteria {fiscalDocs.Count()}"));
					dgListOfOperation.ItemsSource = new ObservableCollection<Cheques>(fiscalDocs);
				}
			}
		}

		/// <summary>
		/// The button's Tag holds the record Id; a missing or non-int Tag, or an Id not found in
		/// the archive, does nothing and the window stays open. The stored Text bytes are decoded
		/// as UTF-8 XML and passed through AdditionalPrint.RefubrishData before being kept in
		/// ResultXElement.
		/// </summary>
		private void ButtonPrintWithAddons_Click(object sender, RoutedEventArgs e)
		{
			var btn = sender as Button;
			if (btn.Tag != null)
			{
				if (int.TryParse(btn.Tag.ToString(), out var idFiscal))
				{
					var searchedFiscalDoc = PluginHelpers.DBArchive.Cheques.FirstOrDefault(fd => fd.Id.Equals(idFiscal));

					if (searchedFiscalDoc != null)
					{
						var xElement = Extensions.XmlDeserializeFromString<XElement>(Encoding.UTF8.GetString(searchedFiscalDoc.Text.ToArray()));
						ResultXElement = AdditionalPrint.RefubrishData(xElement);
						Close();
					}
				}
			}
		}

		/// <summary>
		/// Same lookup as the add-ons print, but the decoded XML is kept exactly as stored, without
		/// RefubrishData.
		/// </summary>
		private void ButtonPrint_Click(object sender, RoutedEventArgs e)
		{
			var btn = sender as Button;
			if (btn.Tag != null)
			{
				if (int.TryParse(btn.Tag.ToString(), out var idFiscal))
				{
					var searchedFiscalDoc = PluginHelpers.DBArchive.Cheques.FirstOrDefault(fd => fd.Id.Equals(idFiscal));

					if (searchedFiscalDoc != null)
					{
						var stringData = Encoding.UTF8.GetString(searchedFiscalDoc.Text.ToArray());
						ResultXElement = Extensions.XmlDeserializeFromString<XElement>(stringData);
						Close();
					}
				}
			}
		}
	}
}

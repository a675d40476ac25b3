/*
 * Search dialog over archived cheques. The user picks a date range, optional TSE and order
 * numbers, and one or more operation types. btnSend_Click turns these into a Dynamic LINQ
 * predicate and fills the grid from PluginHelpers.DBArchive.Cheques. Tapping the date and number
 * boxes opens DateTimeSelector or Keypad as a modal with the native parent window disabled, run
 * through ShowAndWaitHelper; error messages go through MessageWindow the same way. The print
 * buttons in the grid rows load the chosen cheque's stored XML into ResultXElement and close the
 * window, so ResultXElement is the dialog's output and stays null when BtnClose closes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Interop;
using System.Xml.Linq;
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data;
using Brarovo.Framework.Attributes.JetBrains;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System.Linq.Dynamic.Core;
using Brarovo.Framework.ObsoleteCode.System.Xml.Parsers;
using System.Globalization;

namespace Brarovo.Front.Api.FiskalyService
{
	public partial class SearchWindow : Window, INotifyPropertyChanged
	{
		public XElement ResultXElement;
		/// <summary>
		/// Passed to every child window and to each PluginHelpers.Debug call in this class; only
		/// the bool constructor sets it.
		/// </summary>
		private bool debugMode;
		private ObservableCollection<Cheques> fiscalDocuments;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		ObservableCollection<DocuCommand> enumCreateDocumentCommands { get; set; }
		internal ObservableCollection<DocuCommand> EnumCreateDocumentCommands
		{
			get
			{
				return enumCreateDocumentCommands;
			}
			set
			{
				OnPropertyChanged(nameof(EnumCreateDocumentCommands));
				enumCreateDocumentCommands = value;
			}
		}

		internal ObservableCollection<Cheques> Cheques
		{
			get
			{
				return fiscalDocuments;
			}
			set
			{
				OnPropertyChanged(nameof(Cheques));
				fiscalDocuments = value;
			}
		}

		/// <summary>
		/// DataContext is set before InitializeComponent so the XAML bindings resolve against this
		/// window. The operations list gets one DocuCommand per EnumOperationType value, with the
		/// value name as both constructor arguments.
		/// </summary>
		internal SearchWindow()
		{
			var enc = new ObservableCollection<DocuCommand>();
			DataContext = this;

			foreach (var item in Enum.GetValues(typeof(EnumOperationType))
						  .Cast<EnumOperationType>()
						  .ToList<EnumOperationType>())
				enc.Add(new DocuCommand(item.ToString(), item.ToString()));

			InitializeComponent();
			lvOperations.ItemsSource = enc;
			// These defaults use the same dd-MM-yyyy HH:mm:ss shape that btnSend_Click parses, so
			// an untouched window searches today from 00:00:00 through 23:59:59.
			tbFirstDateTime.Text = DateTime.Now.ToString("dd-MM-yyyy 00:00:00");
			tbLastDateTime.Text = DateTime.Now.ToString("dd-MM-yyyy 23:59:59");
		}

		internal SearchWindow(bool _debugMode) : this()
		{
			this.debugMode = _debugMode;
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Opens DateTimeSelector for the tapped box and passes along the box's Tag string.
		/// ModalDialogResult is filled only through ClosedCallBack, so the box text changes only
		/// when the selector reports true; any other close leaves it as it was.
		/// </summary>
		private void tbDate_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			bool? ModalDialogResult;
			var currentTextBox = sender as TextBox;
			ModalDialogResult = null;
			var keypadWindow = new DateTimeSelector(currentTextBox, this, debugMode, currentTextBox.Tag as string)
			{
				Topmost = true,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
				WindowStyle = WindowStyle.None,
				ShowActivated = true,
			};

			keypadWindow.ClosedCallBack += p => { ModalDialogResult = p; };
			var parentWindowPointer = new WindowInteropHelper(this).Handle;

			// Runs once the child has a native handle: the parent window is disabled so it takes
			// no input while the selector is up, and the selector is enabled and brought to the
			// foreground.
			keypadWindow.Loaded += (o, es) =>
			{
				WindowHelpers.EnableWindow(parentWindowPointer, false);
				var childDialogPointer = new WindowInteropHelper(keypadWindow).Handle;
				WindowHelpers.EnableWindow(childDialogPointer, true);
				PluginHelpers.Debug(PluginContext.Log, $"SearchWindow pointer :{parentWindowPointer}", debugMode);
				PluginHelpers.Debug(PluginContext.Log, $"DateTimeSelector pointer :{childDialogPointer}", debugMode);
				WindowHelpers.SetForegroundWindow(childDialogPointer);
			};

			// ShowAndWait returns only after the selector closes, so ModalDialogResult and Result
			// are read after it.
			new ShowAndWaitHelper(keypadWindow).ShowAndWait();
			if (ModalDialogResult == true)
			{
				currentTextBox.Text = keypadWindow.Result;
			}
		}

		/// <summary>
		/// Uses the same modal pattern as tbDate_PreviewMouseDown, but with Keypad. A confirmed
		/// result is normalised through int.TryParse, so "007" becomes "7". Text that is not an
		/// Int32, such as empty input or a value past 2147483647, clears the box.
		/// </summary>
		private void tb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			bool? ModalDialogResult;
			ModalDialogResult = null;
			var currentTextBox = sender as TextBox;

			var tokenF = new Keypad(currentTextBox, this, debugMode, currentTextBox.Tag as string, true, 9)
			{
				Topmost = true,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
				WindowStyle = WindowStyle.None,
				ShowActivated = true,
			};

			tokenF.ClosedCallBack += p => { ModalDialogResult = p; };

			new WindowInteropHelper(tokenF);
			var parentWindowPointer = new WindowInteropHelper(this).Handle;

			tokenF.Loaded += (o, es) =>
			{
				WindowHelpers.EnableWindow(parentWindowPointer, false);
				var childDialogPointer = new WindowInteropHelper(tokenF).Handle;
				WindowHelpers.EnableWindow(childDialogPointer, true);
				PluginHelpers.Debug(PluginContext.Log, $"DateTime pointer :{parentWindowPointer}", debugMode);
				PluginHelpers.Debug(PluginContext.Log, $"Keypad pointer :{childDialogPointer}", debugMode);
				WindowHelpers.SetForegroundWindow(childDialogPointer);
			};

			new ShowAndWaitHelper(tokenF).ShowAndWait();
			if (ModalDialogResult == true)
			{
				if (int.TryParse(tokenF.Result, out int value))
				{
					currentTextBox.Text = $"{value}";
					return;
				}
				currentTextBox.Text = string.Empty;
			}

		}

		/// <summary>
		/// Shows errorMessage modally with the same disable-parent setup; there is no result to
		/// read afterwards.
		/// </summary>
		private void ShowErrorMessage (string errorMessage)
		{
			var tokenF = new MessageWindow(errorMessage, this, debugMode)
			{
				Topmost = true,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = false,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
				WindowStyle = WindowStyle.None,
				ShowActivated = true,
			};

			var parentWindowPointer = new WindowInteropHelper(this).Handle;

			tokenF.Loaded += (o, e) =>
			{
				WindowHelpers.EnableWindow(parentWindowPointer, false);
				var childDialogPointer = new WindowInteropHelper(tokenF).Handle;
				WindowHelpers.EnableWindow(childDialogPointer, true);
				PluginHelpers.Debug(PluginContext.Log, $"SearchWindow pointer :{parentWindowPointer}", debugMode);
				PluginHelpers.Debug(PluginContext.Log, $"DateTimeSelector pointer :{childDialogPointer}", debugMode);
				WindowHelpers.SetForegroundWindow(childDialogPointer);
			};
			new ShowAndWaitHelper(tokenF).ShowAndWait();
		}

		private void btnSend_Click(object sender, RoutedEventArgs e)
		{
			string errorMessage = string.Empty;
			var parseFirstDate = DateTime.TryParseExact(tbFirstDateTime.Text, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture,DateTimeStyles.None, out DateTime firstDate);
			var parseLastDate = DateTime.TryParseExact(tbLastDateTime.Text, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture,DateTimeStyles.None, out DateTime lastDate);

			PluginHelpers.Debug(PluginContext.Log, $"BtnSend clicked.", debugMode);
			// Both checks can append, so the message may hold two texts. A range counts as too
			// long when lastDate is more than 35 days after firstDate, e.g. 01-03 00:00:00 to
			// 05-04 00:00:01.
			if (parseFirstDate && parseLastDate)
			{
				if (firstDate > lastDate)
					errorMessage += Brarovo.Front.Api.FiskalyService.Resources.Language.EM_WrongDatesOrTimesOfFirstAndLastOperations;
				if (firstDate.AddDays(35) < lastDate)
					errorMessage += Brarovo.Front.Api.FiskalyService.Resources.Language.EM_WrongDatesMoreThan30Days;
			}
			else
			{
				errorMessage += Brarovo.Front.Api.FiskalyService.Resources.Language.EM_WrongDatesOrTimesOfFirstAndLastOperations;
			}
			PluginHelpers.Debug(PluginContext.Log, "Date compared", debugMode);

			if (!string.IsNullOrEmpty(errorMessage))
			{
				ShowErrorMessage(errorMessage);
				return;
			}

			PluginHelpers.Debug(PluginContext.Log, $"Start create searchCriteria", debugMode);
			StringBuilder searchCriteria = new StringBuilder();
			PluginHelpers.Debug(PluginContext.Log, $"Start create searchCriteria1 {searchCriteria}", debugMode);
			PluginHelpers.Debug(PluginContext.Log, $"Before fiscalId ", debugMode);
			// The TSE and order parts are ORed inside one pair of parentheses. With both boxes
			// filled this gives " (TseNumber.Equals(@0) || OrderNumber == @1 )"; with both empty
			// nothing is added here.
			if (!string.IsNullOrEmpty(tbTSENumber.Text) || !string.IsNullOrEmpty(tbOrderNumber.Text))
			{
				searchCriteria.Append(" (");
				PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString(), debugMode);
				if (!string.IsNullOrEmpty(tbTSENumber.Text))
				{
					searchCriteria.Append("TseNumber.Equals(@0)");
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString(), debugMode);
				}
				if (!string.IsNullOrEmpty(tbTSENumber.Text) && !string.IsNullOrEmpty(tbOrderNumber.Text))
				{
					searchCriteria.Append(" || ");
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString(), debugMode);
				}
				if (!string.IsNullOrEmpty(tbOrderNumber.Text))
				{
					searchCriteria.Append("OrderNumber == @1 ");
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString(), debugMode);
				}

				if (!string.IsNullOrEmpty(tbTSENumber.Text) || !string.IsNullOrEmpty(tbOrderNumber.Text))
				{
					searchCriteria.Append(")");
					PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString(), debugMode);
				}
			}
			PluginHelpers.Debug(PluginContext.Log, $"After fiscalId: {searchCriteria}", debugMode);


			PluginHelpers.Debug(PluginContext.Log, $"Create List<iterator> ", debugMode);
			// ItemsSource is the collection made in the constructor. If it is not an
			// ObservableCollection<DocuCommand>, the cast yields null and the search stops after
			// only a log warning.
			EnumCreateDocumentCommands = lvOperations.ItemsSource as ObservableCollection<DocuCommand>;
			if (EnumCreateDocumentCommands == null)
			{
				PluginContext.Log.Warn("EnumCreateDocumentCommands is empty");
				return;
			}

			PluginHelpers.Debug(PluginContext.Log, EnumCreateDocumentCommands, debugMode);
			var listWindowIterator = EnumCreateDocumentCommands.Where(s => s.IsSelected).ToList();
			PluginHelpers.Debug(PluginContext.Log, listWindowIterator, debugMode);
			if (listWindowIterator.Count() == 0)
			{
				ShowErrorMessage(Brarovo.Front.Api.FiskalyService.Resources.Language.EM_OperationNotSelected);
				return;
			}
			PluginHelpers.Debug(PluginContext.Log, $"Finished List<iterator> ", debugMode);
			// The operation clause is ANDed onto the TSE/order clause when there is one; otherwise
			// it starts the string. For selected commands X and Y it becomes ' && (Operation ==
			// "X" || Operation == "Y")'.
			if (searchCriteria.Length > 0)
			{
				searchCriteria.Append(" && (");
			}
			else
			{
				searchCriteria.Append(" (");
			}
			PluginHelpers.Debug(PluginContext.Log, $"{searchCriteria}", debugMode);

			PluginHelpers.Debug(PluginContext.Log, $"Start operation generator ", debugMode);
			// The closing parenthesis follows the last entry only; the list is known to be
			// non-empty here because of the check above.
			for (int i = 0; i < listWindowIterator.Count; i++)
			{
				searchCriteria.Append("Operation == \"" + listWindowIterator[i].Command + "\"");
				if (i != listWindowIterator.Count - 1)
				{

					searchCriteria.Append(" || ");
				}
				else
				{
					searchCriteria.Append(")");
				}
				PluginHelpers.Debug(PluginContext.Log, $"{searchCriteria}", debugMode);
			}
			PluginHelpers.Debug(PluginContext.Log, $"Finished operation generator ", debugMode);
			PluginHelpers.Debug(PluginContext.Log, $"SearchCriteria created {searchCriteria}", debugMode);

			if (searchCriteria.Length > 0)
			{
				// On a failed parse orderNumber is 0. It is passed as @1 even when the string has
				// no order clause, in which case it is unused.
				int.TryParse(tbOrderNumber.Text, out int orderNumber);
				// A cheque is in range when its StartTime or its FinishTime lies within
				// [firstDate, lastDate], both ends inclusive. Results are ordered newest StartTime
				// first, and the dynamic Where is applied on top of that.
				var result =
					(PluginHelpers.DBArchive.Cheques)
					.OrderByDescending(s => s.StartTime)
					.Where( dt => dt.StartTime >= firstDate && dt.StartTime <= lastDate || dt.FinishTime >= firstDate && dt.FinishTime <= lastDate)
					.AsQueryable()
					.Where(searchCriteria.ToString(), tbTSENumber.Text, orderNumber);
				// When nothing matches, the grid keeps whatever it showed before.
				if (result.Any())
				{
					PluginHelpers.Debug(PluginContext.Log, $"Found data by search criteria {result.Count()}", debugMode);
					dgListOfOperation.ItemsSource = new ObservableCollection<Cheques>(result);
				}
			}
		}

		/// <summary>
		/// The button Tag holds the cheque Id. A missing or non-integer Tag, or an Id not in the
		/// archive, does nothing and leaves the window open. Otherwise the stored Text bytes are
		/// decoded as UTF-8 XML, passed through AdditionalPrint.RefubrishData, and stored in
		/// ResultXElement before the window closes.
		/// </summary>
		private void ButtonPrintWithAddons_Click (object sender, RoutedEventArgs e)
		{
			var buttonSender = sender as System.Windows.Controls.Button;
			if(buttonSender.Tag != null)
			{
				if(int.TryParse(buttonSender.Tag.ToString(), out int idFiscal))
				{
					var fiscalDocument = PluginHelpers.DBArchive.Cheques.FirstOrDefault(fd => fd.Id.Equals(idFiscal));
					if (fiscalDocument != null)
					{
						var text = fiscalDocument.Text.ToArray();
						var strXml = Encoding.UTF8.GetString(text);
						var xml = strXml.XmlDeserializeFromString<XElement>();
						
						ResultXElement = AdditionalPrint.RefubrishData(xml);
						
						this.Close();
					}
				}
			}
		}

		/// <summary>
		/// Does the same lookup as ButtonPrintWithAddons_Click, but the deserialized XML becomes
		/// ResultXElement unchanged.
		/// </summary>
		private void ButtonPrint_Click(object sender, RoutedEventArgs e)
		{
			var buttonSender = sender as System.Windows.Controls.Button;
			if (buttonSender.Tag != null)
			{
				if (int.TryParse(buttonSender.Tag.ToString(), out int idFiscal))
				{
					var fiscalDocument = PluginHelpers.DBArchive.Cheques.FirstOrDefault(fd => fd.Id.Equals(idFiscal));
					if (fiscalDocument != null)
					{
						var text = fiscalDocument.Text.ToArray();
						var strXml = Encoding.UTF8.GetString(text);
						ResultXElement = strXml.XmlDeserializeFromString<XElement>();
						this.Close();
					}
				}
			}
		}
	}
}

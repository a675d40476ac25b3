/*
 * Lets the user search archived cheques and pick one to print. The constructor fills the operation
 * list from every EnumOperationType value and presets today's full-day range. Tapping a date or
 * number box opens a DateTimeSelector or Keypad, and errors open a MessageWindow; each popup is
 * shown the same way, with this window disabled through its native handle. btnSend_Click checks
 * the range, turns the TSE number, order number and ticked operations into a Dynamic LINQ string
 * with positional arguments, and binds the matching Cheques to the grid. A print button finds the
 * cheque by the Id in its Tag, parses its stored text as XML into ResultXElement and closes the
 * window so the caller can read it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration.Provider;
using System.Data.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Brarovo.Front.Api.FiskalyService.Resources;
using Brarovo.Front.Api.FiskalyService.ShiftControl;
using System.Xml.Linq;

namespace Brarovo.Front.Api.FiskalyService
{
    /// <summary>
    ///     Логика взаимодействия для SearchWindow.xaml
    /// </summary>
    public partial class SearchWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for EnumCreateDocumentCommands, which btnSend_Click fills from the
        /// operations list's ItemsSource.
        /// </summary>
        private ObservableCollection<DocuCommand> _enumCreateDocumentCommands;

        /// <summary>
        /// The setter raises PropertyChanged for bindings, which resolve against this window
        /// because it is its own DataContext.
        /// </summary>
        internal ObservableCollection<DocuCommand> EnumCreateDocumentCommands
        {
            get { return _enumCreateDocumentCommands; }
            set
            {
                OnPropertyChanged("EnumCreateDocumentCommands");
                _enumCreateDocumentCommands = value;
            }
        }

        /// <summary>
        /// Backing field for the Cheques property.
        /// </summary>
        private ObservableCollection<Cheques> _fiscalDocuments;

        /// <summary>
        /// Only the two print handlers in this class assign it, right before Close, so it stays
        /// null if the window closes any other way or no cheque matched.
        /// </summary>
        public XElement ResultXElement;

        internal ObservableCollection<Cheques> Cheques
        {
            get { return _fiscalDocuments; }
            set
            {
                OnPropertyChanged("Cheques");
                _fiscalDocuments = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed, and the
        /// event is raised only when something has subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds the operation choices, binds the window to itself, creates the XAML controls and
        /// presets the date boxes.
        /// </summary>
        internal SearchWindow()
        {
            // Both DocuCommand arguments are the enum value's name.
            var operCommands = new ObservableCollection<DocuCommand>();
            DataContext = this;

            foreach (var eventType in Enum.GetValues(typeof(EnumOperationType))
                .Cast<EnumOperationType>()
                .ToList())
            {
                operCommands.Add(new DocuCommand(eventType.ToString(), eventType.ToString()));
            }

            // InitializeComponent creates lvOperations and the date boxes, so it must run before
            // they are touched below.
            InitializeComponent();

            lvOperations.ItemsSource = operCommands;

            // The time part is literal text, so the boxes start at 00:00:00 and 23:59:59 of today,
            // in the same dd-MM-yyyy HH:mm:ss form that btnSend_Click parses.
            tbFirstDateTime.Text = DateTime.Now.ToString("dd-MM-yyyy 00:00:00");
            tbLastDateTime.Text = DateTime.Now.ToString("dd-MM-yyyy 23:59:59");
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens a DateTimeSelector for the tapped box, passing the box and its Tag, and writes the
        /// chosen value back only when the selector reports true.
        /// </summary>
        private void tbDate_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bool? ModalDialogResult;
            TextBox textBox = sender as TextBox;
            ModalDialogResult = null;
            var keypadWindow = new DateTimeSelector(textBox, this, (string) textBox.Tag)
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
            // ClosedCallBack carries the selector's bool? outcome out of the lambda into the
            // local.
            keypadWindow.ClosedCallBack += p => { ModalDialogResult = p; };
            // The handle is taken before showing, so the Loaded handler can disable this window at
            // native level while the popup stays enabled and in front.
            IntPtr searchWindowHandle = new WindowInteropHelper(this).Handle;
            keypadWindow.Loaded += (o, es) =>
            {
                WindowHelpers.EnableWindow(searchWindowHandle, false);
                IntPtr keypadWindowHandle = new WindowInteropHelper(keypadWindow).Handle;
                WindowHelpers.EnableWindow(keypadWindowHandle, true);
                PluginHelpers.Debug(PluginContext.Log,
                    $"SearchWindow pointer :{searchWindowHandle}");
                PluginHelpers.Debug(PluginContext.Log,
                    $"DateTimeSelector pointer :{keypadWindowHandle}");
                WindowHelpers.SetForegroundWindow(keypadWindowHandle);
            };

            new ShowAndWaitHelper(keypadWindow).ShowAndWait();
            // A null or false outcome, such as a cancel, leaves the box text unchanged.
            if (ModalDialogResult == true)
            {
                textBox.Text = keypadWindow.Result;
            }
        }

        /// <summary>
        /// Uses the same show-and-wait pattern as tbDate_PreviewMouseDown, but with a Keypad. The
        /// entered text is kept only if it parses as an int, so "0042" comes back as "42" and "4a"
        /// clears the box.
        /// </summary>
        private void tb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            bool? ModalDialogResult;
            ModalDialogResult = null;
            TextBox textBox = sender as TextBox;
            var keypadWindow = new Keypad(textBox, this, (string) textBox.Tag, true, 9)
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
            keypadWindow.ClosedCallBack += p => { ModalDialogResult = p; };

            IntPtr searchWindowHandle = new WindowInteropHelper(this).Handle;
            keypadWindow.Loaded += (o, es) =>
            {
                WindowHelpers.EnableWindow(searchWindowHandle, false);
                IntPtr keypadWindowHandle = new WindowInteropHelper(keypadWindow).Handle;
                WindowHelpers.EnableWindow(keypadWindowHandle, true);
                PluginHelpers.Debug(PluginContext.Log,
                    $"DateTime pointer :{searchWindowHandle}");
                PluginHelpers.Debug(PluginContext.Log,
                    $"Keypad pointer :{keypadWindowHandle}");
                WindowHelpers.SetForegroundWindow(keypadWindowHandle);
            };

            new ShowAndWaitHelper(keypadWindow).ShowAndWait();
            if (ModalDialogResult == true)
            {
                int i;
                if (int.TryParse(keypadWindow.Result, out i))
                {
                    textBox.Text = $"{i}";
                }
                else
                {
                    textBox.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Shows a message in a MessageWindow with the same disable-and-foreground pattern, and
        /// returns no result.
        /// </summary>
        private void ShowErrorMessage(string errorMessage)
        {
            var keypadWindow = new MessageWindow(errorMessage, this)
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

            IntPtr searchWindowHandle = new WindowInteropHelper(this).Handle;
            keypadWindow.Loaded += (o, e) =>
            {
                WindowHelpers.EnableWindow(searchWindowHandle, false);
                IntPtr keypadWindowHandle = new WindowInteropHelper(keypadWindow).Handle;
                WindowHelpers.EnableWindow(keypadWindowHandle, true);
                PluginHelpers.Debug(PluginContext.Log,
                    $"SearchWindow pointer :{searchWindowHandle}");
                PluginHelpers.Debug(PluginContext.Log,
                    $"DateTimeSelector pointer :{keypadWindowHandle}");
                WindowHelpers.SetForegroundWindow(keypadWindowHandle);
            };

            new ShowAndWaitHelper(keypadWindow).ShowAndWait();
        }

        /// <summary>
        /// Checks the date range, builds the Dynamic LINQ filter and binds the results. Any check
        /// that fails shows one combined message and stops before querying.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            DateTime fdate;
            DateTime ldate;
            string message = string.Empty;
            // Both boxes must match dd-MM-yyyy HH:mm:ss exactly in invariant culture. A failed
            // parse on either box adds the wrong-dates message once.
            var res1 = DateTime.TryParseExact(tbFirstDateTime.Text, "dd-MM-yyyy HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fdate);
            var res2 = DateTime.TryParseExact(tbLastDateTime.Text, "dd-MM-yyyy HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out ldate);
            PluginHelpers.Debug(PluginContext.Log, "BtnSend clicked.");

            if (res1 && res2)
            {
                // A start after the end and a span longer than 35 days are checked separately, so
                // both messages can be joined into one.
                if (fdate > ldate)
                {
                    message += Brarovo.Front.Api.FiskalyService.Resources.Language.EM_WrongDatesOrTimesOfFirstAndLastOperations;
                }

                // Example: a start of 00:00:00 on some day allows an end up to 00:00:00
                // thirty-five days later, and one second more fails.
                if (fdate.AddDays(35.0d) < ldate)
                {
                    message += Brarovo.Front.Api.FiskalyService.Resources.Language.EM_WrongDatesMoreThan30Days;
                }
            }
            else
            {
                message += Brarovo.Front.Api.FiskalyService.Resources.Language.EM_WrongDatesOrTimesOfFirstAndLastOperations;
            }

            PluginHelpers.Debug(PluginContext.Log, "Date compared");

            if (!string.IsNullOrEmpty(message))
            {
                ShowErrorMessage(message);
            }
            else
            {
                PluginHelpers.Debug(PluginContext.Log, "Start create searchCriteria");
                // The filter text and its arguments grow together. Each placeholder @n takes the
                // current searchArgs.Count as n just before the matching value is added, which
                // keeps the indexes in step.
                var searchCriteria = new StringBuilder();
                var searchArgs = new List<object>();
                PluginHelpers.Debug(PluginContext.Log, "Start create searchCriteria1");
                PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                PluginHelpers.Debug(PluginContext.Log, "Before fiscalId ");
                // Example with TSE "A1" and order "42": the text becomes " (TseNumber.Equals(@0)
                // || OrderNumber == @1 )" with the arguments "A1" and 42. Either box on its own
                // gives a group with a single test.
                if (!string.IsNullOrEmpty(tbTSENumber.Text) || !string.IsNullOrEmpty(tbOrderNumber.Text))
                {
                    searchCriteria.Append(" (");
                    PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                    if (!string.IsNullOrEmpty(tbTSENumber.Text))
                    {
                        searchCriteria.Append("TseNumber.Equals(@" + searchArgs.Count + ")");
                        searchArgs.Add(tbTSENumber.Text);
                        PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                    }

                    if (!string.IsNullOrEmpty(tbTSENumber.Text) && !string.IsNullOrEmpty(tbOrderNumber.Text))
                    {
                        searchCriteria.Append(" || ");
                        PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                    }

                    if (!string.IsNullOrEmpty(tbOrderNumber.Text))
                    {
                        int orderNumber;
                        searchCriteria.Append("OrderNumber == @" + searchArgs.Count + " ");
                        // A numeric order number is passed as an int, and any other text is passed
                        // as the string itself.
                        searchArgs.Add(int.TryParse(tbOrderNumber.Text, out orderNumber)
                            ? (object) orderNumber
                            : tbOrderNumber.Text);
                        PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                    }

                    if (!string.IsNullOrEmpty(tbTSENumber.Text) || !string.IsNullOrEmpty(tbOrderNumber.Text))
                    {
                        searchCriteria.Append(")");
                        PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                    }
                }

                PluginHelpers.Debug(PluginContext.Log, "After fiscalId ");
                PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                PluginHelpers.Debug(PluginContext.Log, "Create List<iterator> ");
                // Reads back the collection the constructor put into lvOperations, whose items
                // carry the IsSelected flags.
                EnumCreateDocumentCommands = lvOperations.ItemsSource as ObservableCollection<DocuCommand>;
                if (EnumCreateDocumentCommands == null)
                {
                    PluginContext.Log.Warn("EnumCreateDocumentCommands is empty");
                    return;
                }

                PluginHelpers.Debug(PluginContext.Log, EnumCreateDocumentCommands);

                var i = EnumCreateDocumentCommands.Where(s => s.IsSelected).ToList();
                PluginHelpers.Debug(PluginContext.Log, i);

                // At least one operation must be ticked; otherwise an error is shown and no query
                // runs.
                if (i.Count() == 0)
                {
                    ShowErrorMessage(Brarovo.Front.Api.FiskalyService.Resources.Language.EM_OperationNotSelected);
                    return;
                }

                PluginHelpers.Debug(PluginContext.Log, "Finished List<iterator> ");
                // The operations group is ANDed onto the number group when that group exists;
                // otherwise it starts the filter.
                if (searchCriteria.Length > 0)
                    searchCriteria.Append(" && (");
                else
                    searchCriteria.Append(" (");

                PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());

                PluginHelpers.Debug(PluginContext.Log, "Start operation generator ");

                // Each selected Command is quoted into the text as a literal rather than passed as
                // an argument, and the last one closes the group. Picking X and Y gives (Operation
                // == "X" || Operation == "Y").
                for (var j = 0; j < i.Count; j++)
                {
                    searchCriteria.Append("Operation == \"" + i[j].Command + "\"");
                    if (j != i.Count - 1)
                        searchCriteria.Append(" || ");
                    else
                        searchCriteria.Append(")");
                    PluginHelpers.Debug(PluginContext.Log, searchCriteria.ToString());
                }

                PluginHelpers.Debug(PluginContext.Log, "Finished operation generator ");

                PluginHelpers.Debug(PluginContext.Log, $"SearchCriteria created {searchCriteria}");


                if (searchCriteria.Length > 0)
                {
                    // A cheque passes the date filter when its StartTime or its FinishTime falls
                    // inside the inclusive range. The dynamic filter is then applied to those,
                    // newest start first.
                    var archive =
                        PluginHelpers.DBArchive.Cheques
                            .OrderByDescending(s => s.StartTime)
                            .Where(dt => dt.StartTime >= fdate && dt.StartTime <= ldate ||
                                         dt.FinishTime >= fdate && dt.FinishTime <= ldate)
                            .AsQueryable()
                            .Where(searchCriteria.ToString(), searchArgs.ToArray());

                    // Any, Count and the collection copy each run the query against the archive.
                    // With no match the grid is emptied.
                    if (archive.Any())
                    {
                        PluginHelpers.Debug(PluginContext.Log,
                            $"Found data by search criteria {archive.Count()}");
                        dgListOfOperation.ItemsSource = new ObservableCollection<Cheques>(archive);
                    }
                    else
                    {
                        dgListOfOperation.ItemsSource = new ObservableCollection<Cheques>();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the cheque whose Id is in the button's Tag, decodes its stored Text as UTF-8 XML
        /// and passes it through AdditionalPrint.RefubrishData. The result goes into ResultXElement
        /// before the window closes. A non-numeric Tag or a missing cheque leaves the window open.
        /// </summary>
        private void ButtonPrintWithAddons_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            if (button.Tag != null)
            {
                int idFiscal;
                if (int.TryParse(button.Tag.ToString(), out idFiscal))
                {
                    var cheque = PluginHelpers.DBArchive.Cheques.FirstOrDefault(fd => fd.Id.Equals(idFiscal));

                    if (cheque != null)
                    {
                        XElement fiscalDocument =
                            Encoding.UTF8.GetString(cheque.Text.ToArray()).XmlDeserializeFromString<XElement>();

                        ResultXElement = AdditionalPrint.RefubrishData(fiscalDocument);

                        Close();
                    }
                }
            }
        }

        /// <summary>
        /// Works like ButtonPrintWithAddons_Click but returns the stored XML as it is, without
        /// AdditionalPrint.
        /// </summary>
        private void ButtonPrint_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            if (button.Tag != null)
            {
                int idFiscal;
                if (int.TryParse(button.Tag.ToString(), out idFiscal))
                {
                    var cheque = PluginHelpers.DBArchive.Cheques.FirstOrDefault(fd => fd.Id.Equals(idFiscal));

                    if (cheque != null)
                    {
                        var fiscalDocumentString = Encoding.UTF8.GetString(cheque.Text.ToArray());
                        ResultXElement = fiscalDocumentString.XmlDeserializeFromString<XElement>();
                        Close();
                    }
                }
            }
        }
    }
}

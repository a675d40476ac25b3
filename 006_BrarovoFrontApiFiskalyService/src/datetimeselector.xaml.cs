/*
 * Lets the user build a "dd-MM-yyyy HH:mm:ss" timestamp in a modal window, using on-screen buttons
 * and a Keypad popup for each field. The constructor fills day, month and year from the owner's
 * text or from today's date. It sets hour, minute and the hidden seconds to the last or first
 * second of the day, depending on the header. Tapping a field opens a Keypad, waits for it, then
 * normalizes the typed number through the actions table. RETURN assembles and checks the timestamp
 * into Result and closes; Window_Closing hands control back to the owner and reports the outcome
 * through ClosedCallBack.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.FiskalyService.Resources;
using System.Globalization;

namespace Brarovo.Front.Api.FiskalyService
{
	public partial class DateTimeSelector : Window, INotifyPropertyChanged
	{
        /// <summary>
        /// Forwarded to every PluginHelpers.Debug call here and to each Keypad this window opens.
        /// </summary>
        private bool debugMode;

        private string _result;
		/// <summary>
		/// Raises PropertyChanged for bindings, since the window is its own DataContext; starts as
		/// the owner's text and is overwritten on RETURN with the checked timestamp or an empty
		/// string.
		/// </summary>
		internal string Result
		{
			get
			{
				return _result;
			}
		private set
			{
				_result = value;
				OnPropertyChanged("Result");
			}
		}

        /// <summary>
        /// Seconds have no input field; this value, "59" or "00" as set by the constructor, is
        /// appended as the seconds part on RETURN.
        /// </summary>
        private string seconds;
        /// <summary>
        /// Invoked from Window_Closing with ModalDialogResult, so it must be assigned before the
        /// window closes.
        /// </summary>
        public Action<bool?> ClosedCallBack;
        /// <summary>
        /// True after RETURN, false after ESC, and left null if the window closes any other way.
        /// </summary>
        private bool? ModalDialogResult;
        /// <summary>
        /// Keyed by the localized label each field carries in its Tag; each function takes the
        /// typed value, the selected month and the year, and returns the normalized text. Minute
        /// and second share the same 0–59 check.
        /// </summary>
        private Dictionary<string, Func<int, int, int, string>> actions = new Dictionary<string, Func<int, int, int, string>>()
        {
            {Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelDate, checkDate},
            {Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelYear, checkYear},
            {Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelHour, checkHour},
            {Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelMinute, checkHMS},
            {Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelSecond, checkHMS }
        };
        internal DateTimeSelector (TextBox owner, Window wndOwner, bool _debugMode, string header = "")
		{
			this.InitializeComponent();

            debugMode = _debugMode;

            // Subscribed in the constructor so that closing by any route runs the hand-back to the
            // owner.
            Closing += new CancelEventHandler(Window_Closing);

            // Index i holds month number i+1, which the DMONTH and IMONTH wrap logic relies on;
            // SelectedValue is used as that month number and cast to int.
            cbMonth.ItemsSource = Month.GetMonthList();

            DateTime dateTime;
            // Only text in exactly this invariant form fills the fields; on failure dateTime stays
            // at its default value, which the hour and minute defaults below still read.
            if (DateTime.TryParseExact(owner.Text, @"dd-MM-yyyy HH:mm:ss",
                      System.Globalization.CultureInfo.InvariantCulture,
                      DateTimeStyles.None, out dateTime))
            {
                tbDate.Text = dateTime.Day.ToString(@"00", CultureInfo.InvariantCulture);
                cbMonth.SelectedValue = dateTime.Month;
                tbYear.Text = dateTime.Year.ToString(@"0000", CultureInfo.InvariantCulture);
            }
            else
            {
                // Fallback fills in today's date; unlike the parsed branch, the year is not
                // zero-padded.
                DateTime dateTimeNow = DateTime.Now;
                tbDate.Text = dateTimeNow.Day.ToString(@"00", CultureInfo.InvariantCulture);
                cbMonth.SelectedValue = dateTimeNow.Month;
                tbYear.Text = string.Format("{0}", dateTimeNow.Year);
            }

            // Any header other than the first-operation label defaults to the end of the day; that
            // label defaults to its start.
            if (!header.Equals(Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelFirstOperationDT))
            {
                // The custom formats "23" and "59" contain no digit placeholders, so these fields
                // always show 23 and 59 whatever the parsed time.
                tbHour.Text = dateTime.Hour.ToString(@"23", System.Globalization.CultureInfo.InvariantCulture);
                tbMinute.Text = dateTime.Minute.ToString(@"59", System.Globalization.CultureInfo.InvariantCulture);
                seconds = "59";
            }
            else
            {
                // With "00" the parsed hour and minute are zero-padded, so 7 gives "07"; when
                // parsing failed, dateTime is default(DateTime) and both show "00".
                tbHour.Text = dateTime.Hour.ToString(@"00", System.Globalization.CultureInfo.InvariantCulture);
                tbMinute.Text = dateTime.Minute.ToString(@"00", System.Globalization.CultureInfo.InvariantCulture);
                seconds = "00";
            }
            Owner = wndOwner;
            DataContext = this;
            lblDTName.Content = header;
            // Result starts as the owner's unchanged text; only RETURN, BACK and content buttons
            // change it afterwards.
            Result = owner.Text;
            
        }

        /// <summary>
        /// Item type for the month combo box: Id is the month number 1–12 and MonthName is the
        /// current culture's name for it.
        /// </summary>
        internal class Month
        {
            public int Id { get; set; }
            public string MonthName { get; set; }

            public static List<Month> GetMonthList()
            {
                var months = new List<Month>();
                for (int i = 1; i < 13; i++)
                {
                    months.Add(new Month { Id = i, MonthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(i) });
                }
                return months;
            }
        }

        /// <summary>
        /// Dispatches on the button's CommandParameter; any parameter not listed falls through to
        /// the default branch, which appends the button's content to Result.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            switch (button.CommandParameter.ToString())
            {
                case ("ESC"):
                    this.ModalDialogResult = false;
                    this.Close();
                    break;

                // Keeps a month selected rather than clearing it, because the (int) cast on RETURN
                // needs one; seconds stay as set.
                case ("X"):
                    DateTime dateTimeNow = DateTime.Now;
                    tbDate.Text = string.Empty;
                    cbMonth.SelectedValue = dateTimeNow.Month;
                    tbYear.Text = string.Empty;
                    tbHour.Text = string.Empty;
                    tbMinute.Text = string.Empty;
                    break;

                case ("RETURN"):
                    // Empty hour or minute default to "00" so the exact parse below can still
                    // succeed.
                    if (string.IsNullOrEmpty(tbHour.Text))
                        tbHour.Text = "00";

                    if (string.IsNullOrEmpty(tbMinute.Text))
                        tbMinute.Text = "00";

                    // Day and year go in as typed; only the month is padded. For example, "05", 3,
                    // "2024", "23", "59" and "59" give "05-03-2024 23:59:59", while an unpadded
                    // day "5" fails the parse.
                    string rDate = string.Format("{0}-{1:00}-{2} {3}:{4}:{5}", tbDate.Text, (int)cbMonth.SelectedValue, tbYear.Text, tbHour.Text, tbMinute.Text, seconds);

                    DateTime dateTime;
                    // A day past the shown month's length is normalized and the dialog stays open.
                    // Any other string that does not parse exactly yields an empty Result, while
                    // the dialog still closes with true.
                    if (DateTime.TryParseExact(rDate, @"dd-MM-yyyy HH:mm:ss",
                      System.Globalization.CultureInfo.InvariantCulture,
                      DateTimeStyles.None, out dateTime))
                        Result = rDate;
                    else if (int.TryParse(tbDate.Text, out int day) && int.TryParse(tbYear.Text, out int year)
                        && checkDate(day, (int)cbMonth.SelectedValue, year) != tbDate.Text)
                    {
                        // For example, day "31" in April 2024 does not parse; checkDate(31, 4,
                        // 2024) returns "01", so the day becomes "01" and break skips the close.
                        tbDate.Text = checkDate(day, (int)cbMonth.SelectedValue, year);
                        break;
                    }
                    else
                        Result = string.Empty;

                    this.ModalDialogResult = true;
                    this.Close();
                    break;

                case ("DMONTH"):
                    // Index 0 (January) and -1 (nothing selected) both wrap to December; otherwise
                    // the month number steps back by one.
                    if (cbMonth.SelectedIndex < 1)
                    {
                        cbMonth.SelectedValue = 12;
                        break;
                    }
                    cbMonth.SelectedValue = (int)cbMonth.SelectedValue - 1;
                    break;

                case ("IMONTH"):
                    // Index 11 (December) wraps to January, and -1 starts at January; otherwise
                    // the month number steps forward by one.
                    if (cbMonth.SelectedIndex > 10 || cbMonth.SelectedIndex < 0)
                    {
                        cbMonth.SelectedValue = 1;
                        break;
                    }
                    cbMonth.SelectedValue = (int)cbMonth.SelectedValue + 1;
                    break;

                case ("BACK"):
                    // Removes the last character of Result; an empty Result is left as it is.
                    if (Result.Length > 0)
                        Result = Result.Remove(Result.Length - 1);
                    break;

                default:
                    Result += button.Content.ToString();
                    break;
            }
        }

        /// <summary>
        /// Values outside 0 to 59 become 00, so 7 gives "07" and 75 gives "00".
        /// </summary>
        private static string checkHMS(int arg, int arg1, int arg2)
        {
            if (arg > 59 || arg < 0) arg = 00;
            return string.Format("{0:00}", arg);
        }

        /// <summary>
        /// Keeps hours 0–23 and turns anything else into "00", so 9 gives "09" and 24 gives "00";
        /// the month and year arguments are unused.
        /// </summary>
        private static string checkHour(int arg, int arg1, int arg2)
        {
            if (arg > 23 || arg < 0) arg = 00;
            return string.Format("{0:00}", arg);
        }

        /// <summary>
        /// Years 1–99 become 2000 plus the value, so 24 gives "2024"; any other year outside
        /// 2020–2100, including 0 and 1999, becomes the current year.
        /// </summary>
        private static string checkYear(int arg, int arg1, int arg2)
        {
            if (arg > 0 && arg < 100) return (2000 + arg).ToString("0000");

            if (arg > 2100 || arg < 2020) return DateTime.Now.Year.ToString("0000");
            
            return string.Format("{0}", arg);
        }

        /// <summary>
        /// arg is the day, arg1 the month and arg2 the year, which must be 1–9999 or DaysInMonth
        /// throws. A bad month counts as January, and a day outside the month becomes 1, so (29, 2,
        /// 2023) gives "01".
        /// </summary>
        private static string checkDate(int arg, int arg1, int arg2)
        {
            if (arg1 < 1 || arg1 > 12) arg1 = 1;
            var tmpDate = DateTime.DaysInMonth(arg2, arg1);
            if (arg > tmpDate || arg < 1) arg = 1;
            return string.Format("{0:00}", arg);
        }

        /// <summary>
        /// Opens a Keypad for the tapped field, limited to 2 characters (4 for the year) and with
        /// the decimal key hidden, then writes the normalized number back if the keypad was
        /// confirmed.
        /// </summary>
        private void tb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // This local, not the field of the same name, receives the keypad's outcome through
            // the callback below.
            bool? ModalDialogResult = default;
            TextBox textbox = sender as TextBox;

            int nMaxLength = 2;
            if (textbox.Tag.ToString().Equals(Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelYear)) nMaxLength = 4;

            Keypad keypadWindow = new Keypad(textbox, this, this.debugMode, (string)textbox.Tag, true, nMaxLength)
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

            keypadWindow.ClosedCallBack += (p) =>
            {
                ModalDialogResult = p;
            };

            var keypadWindowHelper = new System.Windows.Interop.WindowInteropHelper(keypadWindow);
            var ownerWindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // Once the keypad has loaded, this window is disabled and the keypad is enabled and
            // brought to the foreground; Keypad's Closing handler re-enables this window.
            keypadWindow.Loaded += (o, es) =>
            {
                WindowHelpers.EnableWindow(ownerWindowHandle, false);               

                    var keypadWindowHandle = new System.Windows.Interop.WindowInteropHelper(keypadWindow).Handle;
                WindowHelpers.EnableWindow(keypadWindowHandle, true);

                PluginHelpers.Debug(PluginContext.Log, $"DateTime pointer :{ownerWindowHandle}", debugMode);
                PluginHelpers.Debug(PluginContext.Log, $"Keypad pointer :{keypadWindowHandle}", debugMode);

                WindowHelpers.SetForegroundWindow(keypadWindowHandle);
            };

            new ShowAndWaitHelper(keypadWindow).ShowAndWait();


           // Relies on Keypad's Closing handler having passed its outcome through ClosedCallBack
           // by this point; a cancelled keypad leaves the field unchanged.
           if (ModalDialogResult == true)
            {
                // A non-numeric or empty keypad result, or a Tag with no entry in actions, clears
                // the field.
                if (int.TryParse(keypadWindow.Result, out int value))
                {
                    if(actions.TryGetValue((string)textbox.Tag, out var action))
                    {
                        // The day check needs a year to get the month's length; an unparsable year
                        // field falls back to the current year.
                        if (!int.TryParse(tbYear.Text, out int year))
                            year = DateTime.Now.Year;

                        textbox.Text = action(value, (int)cbMonth.SelectedValue, year);
                    }
                    else
                    {
                        textbox.Text = string.Empty;
                    }
                }
                else
                {
                    textbox.Text = string.Empty;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Unsubscribes itself so it runs once, disables this window, re-enables and shows the
        /// owner without activating it, reports ModalDialogResult to ClosedCallBack, then moves
        /// focus and topmost to the owner.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Closing -= new CancelEventHandler(Window_Closing);

            var currentWindowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var parentWindowHandle = new System.Windows.Interop.WindowInteropHelper(Owner).Handle;

            PluginHelpers.Debug(PluginContext.Log, $"DateTime pointer :{currentWindowHandle}", debugMode);
            PluginHelpers.Debug(PluginContext.Log, $"CorrectionWindow pointer :{parentWindowHandle}", debugMode);

            WindowHelpers.EnableWindow(currentWindowHandle, false);
            WindowHelpers.EnableWindow(parentWindowHandle, true);
            WindowHelpers.ShowWindow(parentWindowHandle, Convert.ToUInt32(WindowShowStyle.ShowNoActivate));

            ClosedCallBack(ModalDialogResult);
            Owner.Focus();
            Owner.Topmost = true;
            Topmost = false;
        }
    }
}

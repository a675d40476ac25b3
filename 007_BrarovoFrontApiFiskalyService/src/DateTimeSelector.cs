/*
 * Modal touch dialog for entering a date and time as text in the form dd-MM-yyyy HH:mm:ss. The
 * constructor fills the day, month and year fields from the owner text box or the current date,
 * and fills the time fields according to the header. Tapping a field opens a Keypad, and the
 * number typed there is normalized by the matching check function in actions before it is written
 * back. RETURN joins the fields into Result, and Window_Closing hands ModalDialogResult to
 * ClosedCallBack and gives control back to the owner window.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brarovo.Front.Api.FiskalyService.Resources;

namespace Brarovo.Front.Api.FiskalyService;
public partial class DateTimeSelector : Window, INotifyPropertyChanged
{
    private string _result;

    /// <summary>
    /// Holds the text the caller reads after the dialog closes. It starts as the owner's text, and
    /// RETURN sets it to the joined date and time, or to empty when the fields cannot be parsed.
    /// </summary>
    internal string Result
    {
        get { return _result; }
        private set
        {
            _result = value;
            OnPropertyChanged(nameof(Result));
        }
    }
    
    /// <summary>
    /// Normalizers keyed by the localized field labels and looked up by a text box's Tag in
    /// tb_PreviewMouseDown. Each takes (typed value, month number, year), and only checkDate uses
    /// the last two. Minute and second share checkHMS.
    /// </summary>
    private Dictionary<string, Func<int, int, int, string>> actions = new()
    {
        { global::Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelDate, checkDate },
        { global::Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelYear, checkYear },
        { global::Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelHour, checkHour },
        { global::Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelMinute, checkHMS },
        { global::Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelSecond, checkHMS },
    };
    
    /// <summary>
    /// The owner box is read with the same dd-MM-yyyy HH:mm:ss format that RETURN writes, so a
    /// value can round-trip. header both picks the time defaults and is shown as the dialog
    /// caption.
    /// </summary>
    internal DateTimeSelector(TextBox owner, Window wndOwner, string header = "")
    {
        InitializeComponent();
        Closing += Window_Closing;
        cbMonth.ItemsSource = Month.GetMonthList();
        // On failure _backupTime keeps its default value, midnight, so the time fields below start
        // from hour and minute 0.
        if(DateTime.TryParseExact(owner.Text, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _backupTime))
        {
            tbDate.Text = $"{_backupTime.Day.ToString("00", CultureInfo.InvariantCulture)}";
            cbMonth.SelectedValue = _backupTime.Month;
            tbYear.Text = $"{_backupTime.Year.ToString("0000", CultureInfo.InvariantCulture)}";
        }
        else
        {
            DateTime dtNow = DateTime.Now;
            tbDate.Text = $"{dtNow.Day.ToString("00", CultureInfo.InvariantCulture)}";
            cbMonth.SelectedValue = dtNow.Month;
            tbYear.Text = $"{dtNow.Year}";
        }

        // Any header other than the first-operation label gives an end-of-day time: the custom
        // formats "23" and "59" hold no digit placeholders, so the fields read 23 and 59 whatever
        // was parsed, and seconds is 59. The first-operation header keeps the parsed hour and
        // minute (00:00 when parsing failed), with seconds 00.
        if (!header.Equals(global::Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelFirstOperationDT))
        {
            tbHour.Text = $"{_backupTime.Hour.ToString("23", CultureInfo.InvariantCulture)}";
            tbMinute.Text = $"{_backupTime.Minute.ToString("59", CultureInfo.InvariantCulture)}";
            seconds = "59";
        }
        else
        {
            tbHour.Text = $"{_backupTime.Hour.ToString("00", CultureInfo.InvariantCulture)}";
            tbMinute.Text = $"{_backupTime.Minute.ToString("00", CultureInfo.InvariantCulture)}";
            seconds = "00";
        }

        Owner = wndOwner;
        DataContext = this;
        lblDTName.Content = header;
        // Result starts as the owner's unchanged text, and only RETURN replaces it with the value
        // built from the fields.
        Result = owner.Text;
    }

    /// <summary>
    /// Each button's CommandParameter picks the action. Any other parameter falls to default, which
    /// appends the button's Content to Result.
    /// </summary>
    private void button_Click(object sender, RoutedEventArgs e)
    {
        Button btn = sender as Button;
        switch (btn.CommandParameter.ToString())
        {
            case "ESC":
                // false marks a cancel for ClosedCallBack. Closing the dialog any way other than
                // ESC or RETURN leaves ModalDialogResult null.
                ModalDialogResult = false;
                Close();
                break;
            case "X":
                // The month is reset to the current month rather than cleared, which keeps an int
                // in SelectedValue for the casts in RETURN and the month buttons. Seconds keeps
                // the value chosen by the constructor.
                DateTime dtNow = DateTime.Now;
                tbDate.Text = string.Empty;
                cbMonth.SelectedValue = dtNow.Month;
                tbYear.Text = string.Empty;
                tbHour.Text = String.Empty;
                tbMinute.Text = String.Empty;
                break;
            case "RETURN":
                // Empty time fields count as 00, so a date alone is accepted as midnight plus the
                // seconds default.
                if (string.IsNullOrEmpty(tbHour.Text))
                {
                    tbHour.Text = "00";
                }
                if (string.IsNullOrEmpty(tbMinute.Text))
                {
                    tbMinute.Text = "00";
                }

                // For example "05-03-2024 14:30:59". The day was checked against the month when it
                // was typed; a later month change is caught only here: 31 with April is set to the
                // checked day and the dialog stays open.
                var timeToShow = $"{tbDate.Text}-{(int)cbMonth.SelectedValue:00}-{tbYear.Text} {tbHour.Text}:{tbMinute.Text}:{seconds}";
                if(DateTime.TryParseExact(timeToShow, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime opTime))
                {
                    Result = timeToShow;
                }
                else if (int.TryParse(tbDate.Text, out int day) && int.TryParse(tbYear.Text, out int year)
                    && checkDate(day, (int)cbMonth.SelectedValue, year) != tbDate.Text)
                {
                    // checkDate turns an invalid day into 01, so 31 with April 2024 becomes 01.
                    tbDate.Text = checkDate(day, (int)cbMonth.SelectedValue, year);
                    break;
                }
                else
                {
                    // Reached when the day or year field is not a number, or when the day is
                    // already valid but another part fails, such as an empty day field. The dialog
                    // still closes with true and an empty Result.
                    Result = string.Empty;
                }
                
                // RETURN reports true even when Result is empty, so an empty string is the only
                // sign of an unusable entry.
                ModalDialogResult = true;
                Close();
                break;
            case "DMONTH":
                // SelectedIndex 0 is January and -1 means no selection, and both wrap to December.
                // Otherwise the month number drops by one, so 3 becomes 2.
                if (cbMonth.SelectedIndex < 1)
                {
                    cbMonth.SelectedValue = 12;
                }
                else
                {
                    cbMonth.SelectedValue = (int)cbMonth.SelectedValue - 1;
                }
                break;
            case "IMONTH":
                // Index 11 is December and -1 means no selection, and both wrap to January. This
                // keeps month numbers within 1 to 12.
                if(cbMonth.SelectedIndex > 10 || cbMonth.SelectedIndex < 0)
                {
                    cbMonth.SelectedValue = 1;
                }
                else
                {
                    cbMonth.SelectedValue = (int)cbMonth.SelectedValue + 1;
                }
                break;
            case "BACK":
                // Result is edited directly here and in default, and the next RETURN replaces it
                // with the joined fields.
                if (Result.Length > 0)
                {
                    Result = Result.Remove(Result.Length - 1);
                }
                break;
            default:
                Result += btn.Content;
                break;
        }
    }
    
    /// <summary>
    /// Item type for the month box: Id is the month number 1 to 12, and MonthName is that month's
    /// name in the current culture.
    /// </summary>
    internal class Month
    {
        public int Id { get; set; }

        public string MonthName { get; set; }

        public static List<Month> GetMonthList()
        {
            var months = new List<Month>();
            for (int monthIndex = 1; monthIndex < 13; monthIndex++)
            {
                months.Add(new Month
                {
                    Id = monthIndex,
                    MonthName = DateTimeFormatInfo.CurrentInfo.GetMonthName(monthIndex)
                });
            }

            return months;
        }
    }

    #region CORE

    /// <summary>
    /// Receives ModalDialogResult from Window_Closing, which invokes it without a null check, so
    /// the opener must assign it before the window closes.
    /// </summary>
    public Action<bool?> ClosedCallBack;
    private bool? ModalDialogResult; //Nullable bool => true,false,or null

    #endregion

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string info)
    {
        PropertyChanged?.Invoke(this, new(info));
    }

    /// <summary>
    /// Values 0 to 59 come back as two digits; negatives and anything above 59 become "00".
    /// </summary>
    private static string checkHMS(int arg, int arg1, int arg2)
    {
        if(arg > 59 || arg < 0)
        {
            return "00";
        }
        return $"{arg:00}";
    }

    /// <summary>
    /// Hours 0 to 23 come back as two digits, so 7 gives "07". Anything else, such as 24, becomes
    /// "00".
    /// </summary>
    private static string checkHour(int arg, int arg1, int arg2)
    {
        if(arg > 23 || arg < 0)
        {
            return "00";
        }
        return $"{arg:00}";
    }

    /// <summary>
    /// Years 1 to 99 map into this century, so 24 gives "2024". Other values outside 2020 to 2100,
    /// including 0 and 1999, become the current year, while 2020 to 2100 pass through unchanged.
    /// </summary>
    private static string checkYear(int arg, int arg1, int arg2)
    {
        if(arg > 0 && arg < 100)
        {
            return (arg + 2000).ToString("0000");
        }
        if(arg > 2100 || arg < 2020)
        {
            return DateTime.Now.Year.ToString("0000");
        }
        return $"{arg}";
    }
    
    /// <summary>
    /// Month numbers outside 1 to 12 count as January. The day must fit that month of the given
    /// year: 29 with month 2 gives "29" in 2024 but "01" in 2023, because DaysInMonth returns 29
    /// and 28.
    /// </summary>
    private static string checkDate(int arg, int arg1, int arg2)
    {
        if(arg1 < 1 || arg1 > 12)
        {
            arg1 = 1;
        }
        var maxDays = DateTime.DaysInMonth(arg2, arg1);
        if(arg > maxDays || arg < 1)
        {
            arg = 1;
        }
        return $"{arg:00}";
    }

    /// <summary>
    /// Opens a Keypad for the tapped field and waits for it to close. On OK the typed number is
    /// normalized through actions and written back, and a cancel leaves the field unchanged.
    /// </summary>
    private void tb_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // This local shadows the field of the same name. The callback below writes the keypad's
        // result here, leaving the dialog's own result untouched.
        bool? ModalDialogResult = null;

        TextBox tbox = sender as TextBox;
        // Year fields take four digits and all others take two. The comma key is disabled, so only
        // whole numbers can be typed.
        int len = 2;
        if ((string)tbox.Tag == global::Brarovo.Front.Api.FiskalyService.Resources.Language.Window_LabelYear)
        {
            len = 4;
        }

        Keypad keypadWindow = new Keypad(tbox, this, (string)tbox.Tag, true, len)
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
        keypadWindow.ClosedCallBack += new Action<bool?>((p) => { ModalDialogResult = p; });

        var h = new System.Windows.Interop.WindowInteropHelper(this);
        IntPtr parentPointer = h.Handle;

        // Once the keypad has a window handle, this dialog is disabled and the keypad is enabled
        // and brought to the foreground, so input reaches only the keypad.
        keypadWindow.Loaded += (o, es) =>
        {
            WindowHelpers.EnableWindow(parentPointer, false);
            var hOverlay = new System.Windows.Interop.WindowInteropHelper(keypadWindow);
            IntPtr overlayPointer = hOverlay.Handle;
            WindowHelpers.EnableWindow(overlayPointer, true);
            
            PluginHelpers.Debug(PluginContext.Log, $"DateTime pointer :{parentPointer}");
            PluginHelpers.Debug(PluginContext.Log, $"Keypad pointer :{overlayPointer}");
            
            WindowHelpers.SetForegroundWindow(overlayPointer);
        };

        //show dialog modal
        ShowAndWaitHelper showAndWaitHelper = new(keypadWindow);
        // The code below reads the value set by ClosedCallBack, so it relies on this call
        // returning only after the keypad has closed.
        showAndWaitHelper.ShowAndWait();

        if (ModalDialogResult == true) //OK button
        {
            int value;
            if (int.TryParse(keypadWindow.Result, out value))
            {
                if (actions.TryGetValue((string)tbox.Tag, out var handler))
                {
                    // checkDate needs a year to find the month length, and a year field that
                    // cannot be parsed falls back to the current year.
                    if (!int.TryParse(tbYear.Text, out int year))
                    {
                        year = DateTime.Now.Year;
                    }
                    tbox.Text = handler(value, (int)cbMonth.SelectedValue, year);
                }
                else
                {
                    // A Tag without a handler, or keypad text that is not a whole number, empties
                    // the field.
                    tbox.Text = string.Empty;
                }
            }
            else
            {
                tbox.Text = string.Empty;
            }
        }
    }

        /// <summary>
        /// Runs once because it unsubscribes first. It disables this window, re-enables and shows
        /// the owner, reports ModalDialogResult to ClosedCallBack, and then moves focus and topmost
        /// to the owner.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
    {
        Closing -= Window_Closing;
        var htemp = new System.Windows.Interop.WindowInteropHelper(this);
        IntPtr dTimepointer = htemp.Handle;
        var h = new System.Windows.Interop.WindowInteropHelper(Owner);
        IntPtr parentPointer = h.Handle;
        
        PluginHelpers.Debug(PluginContext.Log, $"DateTime pointer :{dTimepointer}");
        PluginHelpers.Debug(PluginContext.Log, $"CorrectionWindow pointer :{parentPointer}");
        
        WindowHelpers.EnableWindow(dTimepointer, false);
        WindowHelpers.EnableWindow(parentPointer, true);
        WindowHelpers.ShowWindow(parentPointer, 4);

        ClosedCallBack.Invoke(ModalDialogResult);
        Owner.Focus();
        Owner.Topmost = true;
        Topmost = false;
    }
    #pragma warning disable CA1001
    /// <summary>
    /// Seconds part used by RETURN. The constructor sets it to 59 or 00, and no field edits it.
    /// </summary>
    private string seconds;
    #pragma warning restore CA1001
}

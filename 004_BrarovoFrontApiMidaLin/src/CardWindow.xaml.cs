/*
 * Reads a card track typed into a WPF window by a keyboard-style reader and closes once a full
 * track has arrived. Typed text is ignored until the "%" start marker arrives. Later characters
 * are buffered until the first character of Environment.NewLine appears; that character sets
 * Track, logs a masked copy and closes the window. The Exit command closes the window instead,
 * leaving Track unset and setting SwitchToCardInput from the command parameter.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Input;
using static System.Environment;

namespace Brarovo.Front.Api.MidaLin
{
    public partial class CardWindow
    {
        /// <summary>
        /// The start marker is consumed and never stored in the buffer.
        /// </summary>
        const string start = "%";
        private static readonly string end = NewLine;

        /// <summary>
        /// True from the start marker until the end character, and cleared again so a new swipe can
        /// begin.
        /// </summary>
        private bool started;
        public bool SwitchToCardInput;

        public string Track { get; private set; }

        public static readonly RoutedCommand ExitCommand = new RoutedCommand("Exit", typeof(Window));
        /// <summary>
        /// The binding starts with an empty handler; the constructor attaches ExitOnExecuted to it.
        /// </summary>
        private readonly CommandBinding exitCommandBinding = new CommandBinding(ExitCommand, (s, e) => {});

        private readonly StringBuilder buffer = new StringBuilder();

        public CardWindow(string message, bool isPayment)
        {
            InitializeComponent();

            btnLeft.Visibility = isPayment ? Visibility.Collapsed : Visibility.Visible;
            txtMessage.Text = message;

            CommandBindings.Add(exitCommandBinding);
            exitCommandBinding.Executed += ExitOnExecuted;
            TextInput += OnTextInput;
            
            // Forces the en-US input language so the reader's keystrokes arrive as the expected
            // characters whatever layout is active.
            InputLanguageManager.SetInputLanguage(this, CultureInfo.GetCultureInfo("en-US"));
        }
        
        private void OnTextInput(object sender, TextCompositionEventArgs args)
        {
            if (!started)
            {
                if (args.Text != start)
                {
                    return;
                }

                started = true;
                buffer.Clear();
                return;
            }

            // A second "%" inside a track is appended like any other character, because the start
            // check runs only while not started.
            if (args.Text == end[0].ToString())
            {
                started = false;
                    
                Track = buffer.ToString();
                PluginContext.Log.InfoFormat("Track '{0}'", CardUtils.MaskCardTrack(Track));
                Close();
            }
            else
            {
                buffer.Append(args.Text);    
            }
        }

        private void ExitOnExecuted(object sender, ExecutedRoutedEventArgs args)
        {
            // The command parameter must be a bool, or the cast throws.
            SwitchToCardInput = (bool) args.Parameter;
            Close();
        }
    }
}

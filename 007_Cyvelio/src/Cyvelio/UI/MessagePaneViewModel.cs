/*
 * Backs a dockable message pane that keeps every logged message and shows them both as a filtered
 * Messages list and as colored text in the view's rich text editor. AddMessage stores each message
 * in the full list, recomputes the filtered list for the current mode, and appends only messages
 * that pass the mode straight onto the shared paragraph of the editor's FlowDocument. Changing
 * CurrentModeIndex replaces that document and paragraph and replays the filtered list into them,
 * while the clear command empties both lists and installs a blank document. Mode 0 hides Trace and
 * Debug messages and drops timestamps; any other mode shows every message with its date. Every
 * text update goes through Content cast to MessagePaneView, and Error or Critical messages bring
 * the pane forward.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.PropertyGrid.ComponentModel;
using ArcGIS.Desktop.Extensions;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Internal.Framework.Controls;
using ArcGIS.Desktop.Mapping;
using Microsoft.Extensions.Logging;
using ToolBarEvent = Cyvelio.ToolBarEvent;

namespace Cyvelio.UI
{
    internal class MessagePaneViewModel : DockPane, INotifyPropertyChanged
    {
        /// <summary>
        /// Dock pane ID used by both AddMessage and Show to find this pane through DockPaneManager.
        /// </summary>
        private const string _dockPaneID = "Cyvelio_UI_MessagePane";
        /// <summary>
        /// Every message ever added, whatever the mode; it is the source each time the filtered
        /// list is rebuilt.
        /// </summary>
        private List<MessageItem> _allMessages;
        /// <summary>
        /// Backing field of Messages: the subset of _allMessages that passes the current mode.
        /// </summary>
        private List<MessageItem> _filteredMessages;
        private string _heading = "Messages";
        private int currentModeIndex_;
        /// <summary>
        /// The document and paragraph that AddMessageItemToTextLog appends to; they must be the
        /// ones actually shown in the editor, which is why every rebuild replaces all three
        /// together.
        /// </summary>
        private FlowDocument messageDocument;
        private Paragraph messageParagraph;

        /// <summary>
        /// Initializes a new instance of the MessagePaneViewModel class.
        /// </summary>
        protected MessagePaneViewModel()
        {
            // Both lists start empty, so the clear command is disabled until the first AddMessage.
            _filteredMessages = [];
            _allMessages = [];
            ClearMessagesCmd = new RelayCommand(ExecutedClearCommand, CanExecuteClearCommand, true);
            OpenBrowserConsoleCmd = new RelayCommand(ExecutedOpenBrowserConsoleCommand, CanExecuteOpenBrowserConsoleCommand, true);
            
            messageDocument = new FlowDocument();
            messageParagraph = new Paragraph();
            messageDocument.Blocks.Add(messageParagraph);
        }

        public string Heading
        {
            get => _heading;
            set => SetProperty(ref _heading, value, () => Heading);
        }

        /// <summary>
        /// Selected log mode; 0 shows only normal messages
        /// </summary>
        public int CurrentModeIndex
        {
            get => currentModeIndex_;
            set
            {
                // The index is stored before the two updates because both read it through
                // LogModeIsNormal, and the list is refiltered before the text is rebuilt because
                // the rebuild iterates Messages.
                SetProperty(ref currentModeIndex_, value, () => CurrentModeIndex);
                UpdateMessagesFromMode();
                UpdateTextLogFromMessages();
            }
        }

        private bool LogModeIsNormal()
        {
            return currentModeIndex_ == 0;
        }

        /// <summary>
        /// Example: with one Debug and one Error stored, mode 0 gives a Messages list holding only
        /// the Error, and mode 1 gives a copy holding both.
        /// </summary>
        private void UpdateMessagesFromMode()
        {
            if (LogModeIsNormal())
            {
                Messages = _allMessages.Where(m => LogLevelIsNormal(m.LogLevelCode)).ToList();
            }
            else
            {
                Messages = new List<MessageItem>(_allMessages);
            }
        }

        /// <summary>
        /// Rebuilds the editor text from scratch, since runs already appended for the old mode
        /// cannot be filtered out in place; a new paragraph and document are swapped in and each
        /// filtered message is appended again.
        /// </summary>
        private void UpdateTextLogFromMessages()
        {
            var content = Content as MessagePaneView;
            content.MessageTextEditor.Document.Blocks.Clear();
            messageParagraph = new Paragraph();
            messageDocument = new FlowDocument();
            messageDocument.Blocks.Add(messageParagraph);
            content.MessageTextEditor.Document = messageDocument;
            foreach (var msgItem in Messages)
            {
                AddMessageItemToTextLog(msgItem);
            }
        }

        /// <summary>
        /// Clear command
        /// </summary>

        private bool CanExecuteClearCommand()
        {
            return !_allMessages.IsNullOrEmpty();
        }

        /// <summary>
        /// Clears both lists and raises MsgPropertyChanged for Messages, then shows a fresh empty
        /// document so later AddMessage calls append to a paragraph that is on screen.
        /// </summary>
        private void ExecutedClearCommand()
        {
            _allMessages.Clear();
            Messages = new List<MessageItem>();
            OnPropertyChanged("Messages");
            var content = Content as MessagePaneView;
            content.MessageTextEditor.Document.Blocks.Clear();

            messageParagraph = new Paragraph();
            messageDocument = new FlowDocument();
            messageDocument.Blocks.Add(messageParagraph);
            content.MessageTextEditor.Document = messageDocument;
        }

        /// <summary>
        /// Routes a SHOW_CONSOLE toolbar event through the module's toolbar handler; it can only
        /// run while ChromePaneViewModel.CurrentChromeViewer is set.
        /// </summary>
        private void ExecutedOpenBrowserConsoleCommand()
        {
            var args = new ToolBarEventArgs { EventType = ToolBarEvent.SHOW_CONSOLE };
            GroundModelModule.Current.HandleToolbarEvents(this, args);
        }

        private bool CanExecuteOpenBrowserConsoleCommand()
        {
            return ChromePaneViewModel.CurrentChromeViewer != null;
        }

        #region Log Commands

        public static System.Windows.Input.ICommand ClearMessagesCmd;
        public static System.Windows.Input.ICommand OpenBrowserConsoleCmd;

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        public event PropertyChangedEventHandler MsgPropertyChanged;

        // Raises MsgPropertyChanged for the given property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            MsgPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Trace and Debug are the only levels hidden in mode 0; every other level, including None,
        /// counts as normal.
        /// </summary>
        private static bool LogLevelIsNormal(LogLevel level)
        {
            if (level == LogLevel.Trace || level == LogLevel.Debug) return false;
            return true;
        }

        public List<MessageItem> Messages
        {
            get => _filteredMessages;
            set => SetProperty(ref _filteredMessages, value, () => Messages);
        }

        /// <summary>
        /// A new brush is parsed from the hex string on each call: light gray text on the dark
        /// theme and dark gray otherwise.
        /// </summary>
        private Brush TextControlBrush()
        {
            if (FrameworkApplication.ApplicationTheme == ApplicationTheme.Dark)
            {
                return new BrushConverter().ConvertFromString("#D1D1D1") as SolidColorBrush;
            }

            return new BrushConverter().ConvertFromString("#4A4A4A") as SolidColorBrush;
        }

        private Brush LogLevelBrush(LogLevel level)
        {
            // On the dark theme every level label uses the same color as the message text, so the
            // per-level colors below apply only to other themes.
            if (FrameworkApplication.ApplicationTheme == ApplicationTheme.Dark)
            {
                return TextControlBrush();
            }

            switch (level)
            {
                case LogLevel.Trace:
                    return Brushes.Blue;
                case LogLevel.Debug:
                    return Brushes.Black;
                case LogLevel.Critical:
                    return Brushes.DarkRed;
                case LogLevel.Error:
                    return Brushes.DarkRed;
                case LogLevel.Warning:
                    return Brushes.Orange;
                case LogLevel.Information:
                    return Brushes.DarkGreen;
                default: 
                    return Brushes.Black;
            }
        }

        private Tuple<Brush, Brush> GetLogLevelConsoleColors(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return new Tuple<Brush, Brush>(Brushes.Gray, Brushes.Black);

                case LogLevel.Debug:
                    return new Tuple<Brush, Brush>(Brushes.Gray, Brushes.Black);
                    
                case LogLevel.Information:
                    return new Tuple<Brush, Brush>(Brushes.DarkGreen, Brushes.Black);
                
                case LogLevel.Warning:
                    return new Tuple<Brush, Brush>(Brushes.Yellow, Brushes.Black);
                
                case LogLevel.Error:
                    return new Tuple<Brush, Brush>(Brushes.Black, Brushes.DarkRed);
                
                case LogLevel.Critical:
                    return new Tuple<Brush, Brush>(Brushes.White, Brushes.DarkRed);
                
                default:
                    return new Tuple<Brush, Brush>(Brushes.Black, Brushes.White);
                    
            }
        }

        /// <summary>
        /// Writes one message as runs on the shared paragraph: timestamp (only outside mode 0),
        /// bracketed level name in the level color, then the message text ending in a newline so
        /// each entry sits on its own line.
        /// </summary>
        private void AddMessageItemToTextLog(MessageItem item)
        {
            Run runDate = new Run(item.Date);
            // The timestamp is always black, whatever the theme.
            runDate.Foreground = Brushes.Black;
            Run runLogLevel = new Run(" [" + item.LogLevelString + "] ");
            var brush = LogLevelBrush(item.LogLevelCode);

            runLogLevel.Foreground = brush;
            Run runMessage = new Run(item.Message + "\n");
            runMessage.Foreground = TextControlBrush();

            if (LogModeIsNormal())
                messageParagraph.Inlines.AddRange(new List<Run>() { runLogLevel, runMessage });
            else
                messageParagraph.Inlines.AddRange(new List<Run>() { runDate, runLogLevel, runMessage });

            var content = Content as MessagePaneView;
            // The document is reassigned before scrolling so the editor shows the paragraph that
            // was just extended.
            content.MessageTextEditor.Document = messageDocument;
                        
            // Scroll to the bottom of the text editor
            content.ScrollViewer.ScrollToBottom();
        }

        /// <summary>
        /// Example: in mode 0, a Debug message is stored and counted in _allMessages but is neither
        /// added to Messages nor written to the text log; in mode 1 it goes into both, with its
        /// date.
        /// </summary>
        public void AddMessage(LogLevel logLevel, string msg)
        {
            var item = MessageItem.Create(DateTime.Now, logLevel, msg);
            _allMessages.Add(item);
            // The filtered list is recomputed from all messages on every add rather than appended
            // to.
            UpdateMessagesFromMode();
                
            if (LogModeIsNormal())
            {
                if (LogLevelIsNormal(logLevel))
                    AddMessageItemToTextLog(item);
            }
            else
                AddMessageItemToTextLog(item);

            // Bring the pane forward if critical or error messages are coming and give the user some notice
            if (logLevel == LogLevel.Error || logLevel == LogLevel.Critical)
            {
                // Only Error and Critical levels activate the pane; other levels leave it where it
                // is.
                var dockPane = FrameworkApplication.DockPaneManager.Find(_dockPaneID);
                dockPane.Activate();
            }
        }

        /// <summary>
        /// Show the DockPane.
        /// </summary>
        internal static void Show()
        {
            // Unlike AddMessage, Show does nothing when the pane has not been found.
            var pane = FrameworkApplication.DockPaneManager.Find(_dockPaneID);
            if (pane == null)
                return;

            pane.Activate();
        }
    }
}

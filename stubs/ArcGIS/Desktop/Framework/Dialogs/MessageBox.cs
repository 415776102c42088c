// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Dialogs.MessageBox): nobody
// answers a dialog in the stand-in host, so each message is written to the console and the
// dialog returns its default button (OK, or Yes).
using System.Windows;

namespace ArcGIS.Desktop.Framework.Dialogs
{
    public static class MessageBox
    {
        /// <summary>
        /// A message with an OK button only; returns true (OK). The result type is kept off the WPF
        /// enums so that code showing a plain message also runs where WPF cannot.
        /// </summary>
        public static bool Show(string messageText)
        {
            return Show(messageText, string.Empty);
        }

        public static bool Show(string messageText, string caption)
        {
            Console.WriteLine(caption.Length > 0 ? $"[MessageBox] {caption}: {messageText}" : $"[MessageBox] {messageText}");
            return true;
        }

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button)
        {
            Show(messageText, caption);
            return button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel
                ? MessageBoxResult.Yes
                : MessageBoxResult.OK;
        }

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(messageText, caption, button);
        }
    }
}

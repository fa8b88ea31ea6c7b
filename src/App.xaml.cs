/*
 * Reports unhandled dispatcher exceptions by copying the message and stack trace to the clipboard
 * if it can, then showing them in a message box.
 */
using System.Windows;

namespace BriroFen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set before the box opens and not cleared here, so later exceptions return early without
        /// another box.
        /// </summary>
        private static bool bShowingError = false;

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (bShowingError) return;

            var strMessage = "An unexpected issue arose.";

            // A clipboard failure is swallowed, so the box still appears, just without the
            // clipboard sentence.
            try
            {
                Clipboard.SetDataObject(new DataObject(DataFormats.Text, $"{e.Exception.Message}\n\n{e.Exception.StackTrace}"));
                strMessage += "  This information has been placed on your clipboard.  Please send it to the fine folks at BriroFen to fix!";
            }
            catch { }

            bShowingError = true;

            // The exception stays unhandled and keeps propagating once the box closes.
            e.Handled = false;

            MessageBox.Show($"{strMessage}\n\n{e.Exception.Message}\n\n{e.Exception.StackTrace}", "Oh Dear, Something Went Wrong", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}

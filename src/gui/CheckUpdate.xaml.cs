/*
 * Answers an update notice in one of three ways: Ignore stores sLatest as the version to skip,
 * Snooze stores a time three days ahead, and Download opens the download page through the shell.
 * Each button then closes the window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace BriroFen.gui
{
    /// <summary>
    /// Interaction logic for CheckUpdate.xaml
    /// </summary>
    public partial class CheckUpdate : Window
    {
        /// <summary>
        /// Version text stored by Ignore; it stays null until something assigns it.
        /// </summary>
        public string sLatest { get; set; }

        public CheckUpdate()
        {
            InitializeComponent();
        }

        private void Ignore_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.sIgnoreUpdateVersion = sLatest;
            this.Close();
        }

        private void Snooze_Click(object sender, RoutedEventArgs e)
        {
            System.DateTime newTime = System.DateTime.Now;
            // Example: a click at noon on a Monday snoozes updates until noon on Thursday.
            newTime = newTime.AddDays(3);
            Properties.Settings.Default.dtSnoozeUpdatesUntil = newTime;
            this.Close();
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            string targetURL = "http://www.download-site.example/download";
            try
            {
                // Passing a URL to Process.Start asks the shell to open it with the default
                // handler, normally the browser.
                System.Diagnostics.Process.Start(targetURL);
            }
            catch (Win32Exception noBrowser)
            {
                // Only this error code shows a message. Other Win32 errors and every other
                // exception are swallowed, and the window still closes.
                if (noBrowser.ErrorCode == -2147467259)
                {
                    MessageBox.Show("Amazing, you have no broswer installed!  Please go to http://www.download-site.example to download");
                }
            }
            catch (System.Exception)
            {

            }

            this.Close();
        }
    }
}

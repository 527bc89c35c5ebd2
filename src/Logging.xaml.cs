/*
 * Defines a window that, when the user closes it, is hidden instead of destroyed, so the same
 * instance can be shown again later.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Renmenia
{
    /// <summary>
    /// Interaction logic for Logging.xaml
    /// </summary>
    public partial class WindowLogging : Window
    {
        public WindowLogging()
        {
            InitializeComponent();
        }

        private void Logging_Activated(object sender, EventArgs e)
        {
            //Do nothing
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive, so the next line only changes
            // its visibility.
            e.Cancel = true;
            this.Visibility = System.Windows.Visibility.Hidden;
        }
    }
}

/*
 * Shows a title, a message and a clamped percentage for a running task, with a Cancel button that
 * notifies subscribers through CancelRequested and then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Versioning;

namespace NotaryRecorder
{
    public partial class ProgressWindow : Window
    {
        public event EventHandler? CancelRequested;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        public void SetTitle(string title)
        {
            TitleText.Text = title;
            Title = title;
        }

        public void SetMessage(string message)
        {
            MessageText.Text = message;
        }

        /// <summary>
        /// Out-of-range input is clamped to 0..100, so 150 shows a full bar and -5 an empty one.
        /// </summary>
        public void UpdateProgress(int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            ProgressBar.Value = percent;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers are notified before the window closes.
            CancelRequested?.Invoke(this, EventArgs.Empty);
            Close();
        }
    }
}

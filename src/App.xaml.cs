/*
 * The program's start: clears old log files once, then WPF opens MainWindow through StartupUri.
 */
using System.Windows;

namespace NotaryRecorder
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Logger.ClearLogs();
            base.OnStartup(e);
        }
    }
}

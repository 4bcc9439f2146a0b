/*
 * Adapts the shared download handler to WPF. A Yes/No message box answers confirmation requests,
 * and the download start, progress, completion and abort callbacks drive the shared progress view
 * model and ProgressWindow. Each override updates the UI first and then delegates to the base
 * implementation.
 */
namespace SyreRia.UI.Windows
{
    public class ProcessDownloadHandler : UI.Common.ProcessDownloadHandler
    {
        public ProcessDownloadHandler(string url, string destination, bool run_elevated)
            : base(url, destination, run_elevated)
        {
        }

        public override bool AskConfirmation(string message)
        {
            // Yes is the default button, and only an explicit Yes returns true; choosing No or
            // closing the box returns false.
            return System.Windows.MessageBox.Show(message,
                Common.Resources.ApplicationStrings.Information,
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.Yes,
                System.Windows.MessageBoxOptions.ServiceNotification) == System.Windows.MessageBoxResult.Yes;
        }

        public override void OnDownloadStart()
        {
            // The percentage is reset to 0 before the window is shown, so it never opens showing a
            // previous download's value.
            ViewModelLocator.ProgressStatic.Description = Common.Resources.ApplicationStrings.Downloading;
            ViewModelLocator.ProgressStatic.Percentage = 0;
            ProgressWindow.ShowWindow();
            base.OnDownloadStart();
        }

        public override void OnDownloadProgress(long bytes_received, long total_bytes, int progress_percentage)
        {
            ViewModelLocator.ProgressStatic.Percentage = progress_percentage;
            base.OnDownloadProgress(bytes_received, total_bytes, progress_percentage);
        }

        public override void OnDownloadCompleted()
        {
            ProgressWindow.CloseWindow();
            base.OnDownloadCompleted();
        }

        public override void OnDownloadAborted()
        {
            // On abort the progress window is closed first, then an error dialog is shown, and
            // only after that does the base handler run.
            ProgressWindow.CloseWindow();
            AppInstance.Features.ShowDialog(
                Common.Resources.ApplicationStrings.Error,
                Common.Resources.ApplicationStrings.ErrorDownloadingUpdate,
                "syreria://error");
            base.OnDownloadAborted();
        }
    }
}

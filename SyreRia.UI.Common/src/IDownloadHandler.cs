/*
 * Holds a download's Url and Destination, a yes/no confirmation prompt, and callbacks for start,
 * progress, completion and abort.
 */
namespace SyreRia.UI.Common {
    public interface IDownloadHandler {
        string Url { get; set; }
        string Destination { get; set; }

        bool AskConfirmation(string message);

        void OnDownloadStart();
        /// <summary>
        /// Byte counts are long, so totals past int range fit; the percentage arrives separately as
        /// an int.
        /// </summary>
        void OnDownloadProgress(long bytes_received, long total_bytes, int progress_percentage);
        void OnDownloadCompleted();
        void OnDownloadAborted();
    }
}

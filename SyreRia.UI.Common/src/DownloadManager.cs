/*
 * Runs a file download without blocking the caller and reports it to an IDownloadHandler, which
 * decides what to do with the file; ProcessDownloadHandler runs the file once it is complete.
 * Start calls OnDownloadStart, then the progress callbacks, then, once the download ends, either
 * OnDownloadCompleted or OnDownloadAborted.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using DRARITEC;
using SyreRia.Common;

namespace SyreRia.UI.Common
{
	/// <summary>
	/// Downloads a handler's Url to its Destination in the background and tells the handler of the start,
	/// the progress and the end or abort of the download.
	/// </summary>
	public static class DownloadManager
	{
		public static void Start(IDownloadHandler handler)
		{
			// GetFullPath comes first so that a bare file name still yields a directory to create.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(handler.Destination)));
			var client = NetworkUtils.GetWebClient();
			client.TimeOut = Constants.DownloadTimeOut;
			client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
			{
				handler.OnDownloadProgress(e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
			};
			client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs e)
			{
				// The client serves a single download, so it is disposed as soon as that download
				// ends.
				client.Dispose();
				if (e.Cancelled || e.Error != null)
				{
					Log.Error("Download of '{0}' failed: {1}", handler.Url, e.Cancelled ? "cancelled" : e.Error.ToString());
					// A partial file may remain after a failure. It is removed, and a failed
					// delete is ignored so that OnDownloadAborted still runs.
					try { File.Delete(handler.Destination); } catch { }
					handler.OnDownloadAborted();
				}
				else
				{
					Log.Info("Downloaded '{0}' to '{1}'", handler.Url, handler.Destination);
					handler.OnDownloadCompleted();
				}
			};
			handler.OnDownloadStart();
			client.DownloadFileAsync(new Uri(handler.Url), handler.Destination);
		}
	}

	/// <summary>
	/// A download whose file is run once it is complete, elevated when asked.
	/// </summary>
	public class ProcessDownloadHandler : IDownloadHandler
	{
		public ProcessDownloadHandler(string url, string destination, bool run_elevated)
		{
			Url = url;
			Destination = destination;
			RunElevated = run_elevated;
		}

		public string Url { get; set; }
		public string Destination { get; set; }
		public bool RunElevated { get; private set; }

		public virtual bool AskConfirmation(string message)
		{
			return true;
		}

		public virtual void OnDownloadStart()
		{
			Log.Info("Downloading '{0}'", Url);
		}

		public virtual void OnDownloadProgress(long bytes_received, long total_bytes, int progress_percentage)
		{
		}

		public virtual void OnDownloadCompleted()
		{
			try
			{
				// UseShellExecute must be true for the runas verb to ask for elevation; a refused
				// elevation ends up in the catch and is only logged.
				var start_info = new ProcessStartInfo(Destination) { UseShellExecute = true };
				if (RunElevated)
					start_info.Verb = "runas";
				Process.Start(start_info);
			}
			catch (Exception ex)
			{
				Log.Error("Failed to run '{0}': {1}", Destination, ex);
			}
		}

		public virtual void OnDownloadAborted()
		{
		}
	}
}

/*
 * Writes text files under an optional base folder and notifies subscribers only when a file's
 * content actually changed. UpdateFile skips the write when the file already holds the same text;
 * otherwise it marks an update as required. OnFilesUpdated then fires at once if no batch is open,
 * or when the outermost EndUpdate closes the batch. The update_required flag folds any number of
 * changes into one notification, and the event runs either inline or on a thread-pool thread.
 */
using System;
using System.Threading;
using System.IO;

namespace DRARITEC
{
  public class FilesManager
  {
    public delegate void FilesUpdatedDelegate();

    /// <summary>
    /// Guards update_required and the raising of the event, while BeginUpdate, EndUpdate and
    /// UpdateFile lock on the instance itself.
    /// </summary>
    private object thread_lock = new object();
    /// <summary>
    /// Path of the latest UpdateFile call, base folder applied, used only in error log messages.
    /// </summary>
    private string LastFileName = "N/A";
    public FilesManager() : this(null, false) { }
    public FilesManager(FilesUpdatedDelegate on_files_updated, bool execute_in_thread)
    {
      if (on_files_updated != null)
        OnFilesUpdated += on_files_updated;
      ExecuteInThread = execute_in_thread;
    }

    public event FilesUpdatedDelegate OnFilesUpdated;
    public string BaseFolder { get; set; }
    public bool ExecuteInThread;

    public void BeginUpdate()
    {
      lock (this)
        update_level++;
    }

    /// <summary>
    /// Must pair with BeginUpdate, and an unmatched call throws. Example: Begin, Begin, UpdateFile,
    /// End leaves the level at 1 and nothing fires; the second End drops it to 0 and fires once.
    /// </summary>
    public void EndUpdate()
    {
      lock (this)
      {
        if (update_level == 0)
          throw new Exception("FilesManager: Too many EndUpdate() versus BeginUpdate() calls");
        update_level--;
        if (update_level == 0)
          FilesUpdated();
      }
    }

    /// <summary>
    /// Owners of collections can call this directly. Outside a batch it notifies immediately;
    /// inside one it only sets the flag.
    /// </summary>
    public void RequireUpdate()
    {
      // this function is required by FilesManager, because in the case of changes
      // in a collection, we only know about the change of the collection
      // but not about the changes to objects within the collection
      lock (thread_lock)
      {
        update_required = true;
        if (update_level == 0)
          FilesUpdated();
      }
    }

    private void FilesUpdated()
    {
      lock (thread_lock)
      {
        // Nothing changed since the last notification, so an EndUpdate with no pending writes does
        // nothing.
        if (!update_required)
          return;
        // Cleared before handlers run, so a change requested from inside a handler sets it again
        // for a later notification.
        update_required = false;
        if (OnFilesUpdated == null)
          return;
        // The queued work item takes thread_lock again, so handlers never overlap with flag
        // updates. In both modes handler exceptions are logged and not passed on.
        if (ExecuteInThread)
          ThreadPool.QueueUserWorkItem(_ =>
          {
            try
            {
              lock (thread_lock)
                if (OnFilesUpdated != null)
                  OnFilesUpdated();
            }
            catch (Exception x)
            {
              Log.Error("Fatal error in FilesManager delegate (last updated file is {0}): {1}", LastFileName, x);
            }
          });
        else
          try
          {
            if (OnFilesUpdated != null)
              OnFilesUpdated();
          }
          catch (Exception x)
          {
            Log.Error("Fatal error in FilesManager delegate (last updated file is {0}): {1}", LastFileName, x);
          }
      }
    }

    /// <summary>
    /// Returns false when the content is unchanged and true after writing and requesting a
    /// notification. Failures while writing are wrapped in an ExceptionFmt that names the file.
    /// </summary>
    public bool UpdateFile(string file_name, string content)
    {
      try
      {
        lock (this)
        {
          if (!String.IsNullOrEmpty(BaseFolder))
            file_name = Path.Combine(BaseFolder, file_name);
          LastFileName = file_name;
          if (!WriteContent(file_name, content))
            return false;
          RequireUpdate();
          return true;
        }
      }
      catch (Exception e)
      {
        throw new ExceptionFmt("FilesManager.UpdateFile({0}) failed: {1}", file_name, e);
      }
    }

    /// <summary>
    /// Overridable write step. It creates a missing directory and compares with the existing text;
    /// returning false on identical content means no notification follows.
    /// </summary>
    protected virtual bool WriteContent(string file_name, string content)
    {
      string directory = Path.GetDirectoryName(Path.GetFullPath(file_name));
      if (!Directory.Exists(directory))
        Directory.CreateDirectory(directory);
      if (File.Exists(file_name) && File.ReadAllText(file_name) == content)
        return false; // no changes to file required
      Log.Info("Writing modified file {0}", file_name);
      File.WriteAllText(file_name, content);
      return true;
    }

    int update_level;
    bool update_required;
  }
}

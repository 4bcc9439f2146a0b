/*
 * Rolls a log file by size into numbered copies (name, name.1, name.2, …), deletes copies older
 * than DayLimit days and caps the count at FileLimit. cur_max_logindex tracks the highest existing
 * copy. NextDeleteCheck records when the oldest kept copy will pass the age limit, so the age scan
 * only repeats after that.
 */
using System;
using System.IO;

namespace DRARITEC
{
  public class MonthlyLogFile : LogFile
  {
    const int DayLimit = 30;
    const int FileLimit = 20;
    DateTime NextDeleteCheck;
    int cur_max_logindex;

    string GetLogName(int index) { return log_file_name + (index == 0 ? "" : "." + index.ToString()); }

    /// <summary>
    /// Walks down from the highest index, deleting copies older than DayLimit, and stops at the
    /// first younger or missing one. Example: copies 1..5 with 4 and 5 old: 5 and 4 go, the loop
    /// stops at 3, and cur_max_logindex becomes 3. NextDeleteCheck is that copy's write time plus
    /// DayLimit.
    /// </summary>
    void DeleteOldFiles()
    {
      FileInfo info, first_info = null;
      int index;
      for (index = cur_max_logindex; index > 0 && first_info == null; index--)
      {
        info = new FileInfo(GetLogName(index));
        if (info.Exists)
        {
          if (info.LastWriteTime < DateTime.Now.AddDays(-DayLimit))
          {
            info.Delete();
            continue;
          }
        }
        first_info = info;
      }
      cur_max_logindex = first_info == null ? index : index + 1;
      NextDeleteCheck = first_info == null ? DateTime.Now.AddDays(DayLimit) : first_info.LastWriteTime.AddDays(DayLimit);
    }

    public MonthlyLogFile(string file_name) : base(file_name)
    {
      // Counts up until a name is missing, which leaves the counter two past the last existing
      // index. Example: name, name.1 and name.2 exist, 3 is missing, the counter ends at 4 and
      // minus 2 gives 2.
      while (File.Exists(GetLogName(cur_max_logindex++)))
        ;
      cur_max_logindex -= 2;
      DeleteOldFiles();
    }

    /// <summary>
    /// Checks the size only once log_file_roll passes 200. Above LogRollSize thousand bytes it
    /// closes the writer, shifts copies up by one and reopens the base name for appending.
    /// </summary>
    public override void Flush()
    {
      if (writer == null)
        return;
      log_file_roll++;
      if (log_file_roll > 200)
      {
        log_file_roll = 0;
        if (new FileInfo(log_file_name).Length > LogConfig.LogRollSize * 1000)
        {
          this.Writer = null;
          try
          {
            // At the cap, the highest copy is removed first, so the shift stays within FileLimit.
            if (cur_max_logindex == FileLimit)
              File.Delete(GetLogName(cur_max_logindex--));
            if (DateTime.Now > NextDeleteCheck)
              DeleteOldFiles();
            // Moves from the top down, so each rename targets a name already freed and nothing is
            // overwritten. The post-increment makes room for the new top copy.
            for (int index = cur_max_logindex++; index >=0 ; index--)
              {
                string log_name = GetLogName(index);
                if (File.Exists(log_name))
                  File.Move(log_name, GetLogName(index + 1));
              }
          }
          finally
          {
            // Logging goes on, in the current file if it could not be moved
            this.Writer = new StreamWriter(this.log_file_name, true);
          }
        }
      }
    }
  }
}

/*
 * Extension methods that hand a thread, or the thread inside a SafeThread, to LinuxStart on
 * MonoThreadStats' current LinuxProcess.
 */
using System.Threading;

namespace DRARITEC
{
  public static class LinuxProcessExtensions
  {
    public static void LinuxStart(this SafeThread managed_safe_thread) { MonoThreadStats.LinuxProcess.CurrentProcess.LinuxStart(managed_safe_thread.Thread); }
    public static void LinuxStart(this Thread managed_thread) { MonoThreadStats.LinuxProcess.CurrentProcess.LinuxStart(managed_thread); }
  }
}

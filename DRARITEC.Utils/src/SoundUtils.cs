/*
 * Declares the Windows Beep function from Kernel32, which plays a tone at a frequency in hertz for
 * a duration in milliseconds.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;

namespace DRARITEC
{
  public class SoundUtils
  {
      [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
      public static extern bool Beep(
          UInt32 frequency,
          UInt32 duration);
  }

}

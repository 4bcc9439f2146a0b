/*
 * Builds a list of Windows time zones and finds the one that matches the system setting.
 * ExportTimeZonesFromRegistry reads each zone under the registry's Time Zones key. It fills a
 * TimeZoneDetails with the zone's names, display text and the binary TZI value unpacked by
 * InitTzi, and at the same time writes C# source that rebuilds the same list without the registry.
 * GetTimeZones, CurrentTimeZoneDetails and GetTimeZoneByIndex all read their list from
 * TimeZones.Values. CurrentTimeZoneInfo asks kernel32 for the active zone, and
 * CurrentTimeZoneDetails matches it against that list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.IO;

namespace DRARITEC
{
	/// <summary>
	/// One time zone entry: Index is what Equals compares, Display is its shown text, and TZI holds
	/// its biases, names and transition dates.
	/// </summary>
	public class TimeZoneDetails : System.IComparable
	{
		public int Index;
		public string Display;
		public TimeZoneInformation TZI;

        /// <summary>
        /// Two entries are equal when both are TimeZoneDetails with the same Index; Display and TZI
        /// are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is TimeZoneDetails && this.Index == ((TimeZoneDetails)obj).Index)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns Display, so an entry prints as its display text wherever ToString is used.
        /// </summary>
        public override string ToString()
		{
			return Display;
		}

        /// <summary>
        /// Orders by TZI.bias with the larger bias first: with biases 300 and -60, the 300 entry
        /// compares as -1 and sorts ahead. Equal biases give 0, and any object that is not a
        /// TimeZoneDetails gives 1.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj is TimeZoneDetails)
            {
                if (this.TZI.bias == ((TimeZoneDetails)obj).TZI.bias)
                    return 0;
                else if (this.TZI.bias > ((TimeZoneDetails)obj).TZI.bias)
                    return -1;
                else
                    return 1;
            }
            else
                return 1;
        }
	}

    public class TimeZoneUtils
    {
        #region Injected Methods

        /// <summary>
        /// Fills the structure with the active system zone; callers here do not read its int
        /// result.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetTimeZoneInformation(out TimeZoneInformation lpTimeZoneInformation);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool SetTimeZoneInformation(ref TimeZoneInformation lpTimeZoneInformation);
        
        #endregion

        #region Public Methods
        /// <summary>
        /// Finds the list entry whose bias, daylight and standard biases, and daylight and standard
        /// names all equal those of the current system zone; the dates and Index are not compared.
        /// </summary>
        public static TimeZoneDetails CurrentTimeZoneDetails
        {
            get
            {
                List<TimeZoneDetails> tzds = GetTimeZones();
                // CurrentTimeZoneInfo is read again for each field of each entry, so on Windows
                // every comparison calls the system again.
                foreach (TimeZoneDetails ctzd in tzds)
                    if (ctzd.TZI.bias == CurrentTimeZoneInfo.bias &&
                        ctzd.TZI.daylightBias == CurrentTimeZoneInfo.daylightBias &&
                        ctzd.TZI.standardBias == CurrentTimeZoneInfo.standardBias &&
                        ctzd.TZI.daylightName == CurrentTimeZoneInfo.daylightName &&
                        ctzd.TZI.standardName == CurrentTimeZoneInfo.standardName)
                        return ctzd;
                // With no match the first entry is returned; an empty list makes this index throw
                // ArgumentOutOfRangeException.
                return tzds[0];
            }
        }

        /// <summary>
        /// Returns the system zone on Windows; on Unix the native call is skipped and every field
        /// keeps its default value, so the names are null and the biases are zero.
        /// </summary>
        public static TimeZoneInformation CurrentTimeZoneInfo
        {
            get
            {
                TimeZoneInformation tzi = new TimeZoneInformation();

                if (Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    // Get the system timezone...
                    GetTimeZoneInformation(out tzi);
                }

                return tzi;
            }
        }

        /// <summary>
        /// Searches the list by Index one entry at a time; an index that is not in the list yields
        /// the current system zone instead of an error.
        /// </summary>
        public static TimeZoneInformation GetTimeZoneByIndex(int index)
        {
            foreach (TimeZoneDetails tzd in GetTimeZones())
                if (tzd.Index == index)
                    return tzd.TZI;

            // Get the default value..
            return CurrentTimeZoneInfo;
        }

        /// <summary>
        /// Unpacks the registry's binary TZI value into the bias and date fields of time_zone and
        /// leaves its names untouched.
        /// </summary>
        private static void InitTzi(ref TimeZoneInformation time_zone, byte[] info)
        {
            // A byte array whose length differs from the size of the TZI structure is ignored, so
            // time_zone keeps the biases and dates it already had, which are zero for a new entry.
            if (info.Length != Marshal.SizeOf(typeof(TZI)))
                return;

            // Pinning keeps the array at a fixed address while PtrToStructure reads through its
            // pointer; the finally block unpins it even when the read throws.
            GCHandle gch = GCHandle.Alloc(info, GCHandleType.Pinned);
            try
            {
                TZI tzi = (TZI)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(TZI));
                time_zone.bias = tzi.bias;
                time_zone.daylightBias = tzi.daylightBias;
                time_zone.standardBias = tzi.standardBias;
                time_zone.daylightDate = tzi.daylightDate;
                time_zone.standardDate = tzi.standardDate;
            }
            finally
            {
                gch.Free();
            }
        }

        static public List<TimeZoneDetails> GetTimeZones() { return TimeZones.Values; }

        /// <summary>
        /// Writes filename as C# source and returns the same entries as a list. The header and
        /// class opening are written before the registry loop, each zone adds its block inside
        /// Initialize, and the closing braces follow the loop, so the emitted file only balances
        /// once the loop finishes.
        /// </summary>
        static public List<TimeZoneDetails> ExportTimeZonesFromRegistry(string filename)
        {
            // The false argument overwrites any existing file instead of appending to it.
            StreamWriter rs = new StreamWriter(filename, false, System.Text.Encoding.Default);

            rs.WriteLine("//");
            rs.WriteLine("// DO NOT MODIFY THIS FILE:");
            rs.WriteLine("// IT HAS BEEN GENERATED BY A CALL TO TimeZoneUtils::ExportTimeZonesFromRegistry.");
            rs.WriteLine("//");
            rs.WriteLine("");
            rs.WriteLine("using System.Collections.Generic;");
            rs.WriteLine("");
            rs.WriteLine("namespace DRARITEC");
            rs.WriteLine("{");
            rs.WriteLine("    public class TimeZones");
            rs.WriteLine("    {");
            rs.WriteLine("        static List<TimeZoneDetails> TZDList = new List<TimeZoneDetails>();");
            rs.WriteLine("");
            rs.WriteLine("        static public List<TimeZoneDetails> Values");
            rs.WriteLine("        {");
            rs.WriteLine("            get");
            rs.WriteLine("            {");
            // In the emitted code, Values fills the list on first access, and Initialize holds a
            // lock on the list while it adds entries.
            rs.WriteLine("                if (TZDList.Count == 0)");
            rs.WriteLine("                    Initialize();");
            rs.WriteLine("                return TZDList;");                
            rs.WriteLine("            }");
            rs.WriteLine("        }");
            rs.WriteLine("");
            rs.WriteLine("        static public void Initialize()");
            rs.WriteLine("        {");
            rs.WriteLine("            lock(TZDList)");
            rs.WriteLine("            {");
            rs.WriteLine("                TimeZoneDetails tzd;");

            // The key is opened read-only, and each of its subkey names is one zone.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Time Zones", false);
            List<TimeZoneDetails> ret = new List<TimeZoneDetails>();
			foreach (string sub_key in rk.GetSubKeyNames())
			{
				RegistryKey rktz = rk.OpenSubKey(sub_key, false);

				TimeZoneDetails tzd = new TimeZoneDetails();
				// Index is cast directly to int, and Std, Dlt and Display are converted with
				// ToString, so a subkey that lacks one of these values throws.
				tzd.Index			= (int)rktz.GetValue("Index");
				tzd.TZI.standardName= rktz.GetValue("Std").ToString();
				tzd.TZI.daylightName= rktz.GetValue("Dlt").ToString();
				tzd.Display			= rktz.GetValue("Display").ToString();

				// Get the time zone information..
				InitTzi(ref tzd.TZI, (byte[])rktz.GetValue("TZI"));

                // Each zone becomes a block that creates a TimeZoneDetails, assigns every field
                // from the values just read, and adds it to TZDList; string values are put between
                // quotes exactly as read.
                rs.WriteLine("");
                rs.WriteLine("                tzd = new TimeZoneDetails();");
                rs.WriteLine("                tzd.Index = {0};",                          tzd.Index);
                rs.WriteLine("                tzd.Display = \"{0}\";",                    tzd.Display);
                rs.WriteLine("                tzd.TZI.bias = {0};",                       tzd.TZI.bias);
                rs.WriteLine("                tzd.TZI.daylightBias = {0};",               tzd.TZI.daylightBias);
                rs.WriteLine("                tzd.TZI.daylightDate.year = {0};",          tzd.TZI.daylightDate.year);
                rs.WriteLine("                tzd.TZI.daylightDate.month = {0};",         tzd.TZI.daylightDate.month);
                rs.WriteLine("                tzd.TZI.daylightDate.day = {0};",           tzd.TZI.daylightDate.day);
                rs.WriteLine("                tzd.TZI.daylightDate.hour = {0};",          tzd.TZI.daylightDate.hour);
                rs.WriteLine("                tzd.TZI.daylightDate.minute = {0};",        tzd.TZI.daylightDate.minute);
                rs.WriteLine("                tzd.TZI.daylightDate.second = {0};",        tzd.TZI.daylightDate.second);
                rs.WriteLine("                tzd.TZI.daylightDate.milliseconds = {0};",  tzd.TZI.daylightDate.milliseconds);
                rs.WriteLine("                tzd.TZI.daylightDate.dayOfWeek = {0};",     tzd.TZI.daylightDate.dayOfWeek);
                rs.WriteLine("                tzd.TZI.daylightName = \"{0}\";",           tzd.TZI.daylightName);
                rs.WriteLine("                tzd.TZI.standardBias = {0};",               tzd.TZI.standardBias);
                rs.WriteLine("                tzd.TZI.standardDate.year = {0};",          tzd.TZI.standardDate.year);
                rs.WriteLine("                tzd.TZI.standardDate.month = {0};",         tzd.TZI.standardDate.month);
                rs.WriteLine("                tzd.TZI.standardDate.day = {0};",           tzd.TZI.standardDate.day);
                rs.WriteLine("                tzd.TZI.standardDate.hour = {0};",          tzd.TZI.standardDate.hour);
                rs.WriteLine("                tzd.TZI.standardDate.minute = {0};",        tzd.TZI.standardDate.minute);
                rs.WriteLine("                tzd.TZI.standardDate.second = {0};",        tzd.TZI.standardDate.second);
                rs.WriteLine("                tzd.TZI.standardDate.milliseconds = {0};",  tzd.TZI.standardDate.milliseconds);
                rs.WriteLine("                tzd.TZI.standardDate.dayOfWeek = {0};",     tzd.TZI.standardDate.dayOfWeek);
                rs.WriteLine("                tzd.TZI.standardName = \"{0}\";",           tzd.TZI.standardName);
                rs.WriteLine("                TZDList.Add(tzd);");

				// The returned list holds the same values that were written to the file, in the
				// order GetSubKeyNames returned the subkeys.
				ret.Add(tzd);
				rktz.Close();
			}
			rk.Close();
            // These braces close, in turn, the lock, Initialize, the class and the namespace
            // opened in the header.
            rs.WriteLine("            }");
            rs.WriteLine("        }");
            rs.WriteLine("    }");
            rs.WriteLine("}");
            rs.Close();

            return ret;
		}
		#endregion
	}

}

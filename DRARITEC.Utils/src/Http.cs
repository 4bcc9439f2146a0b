/*
 * Switches on or off, at run time and without a configuration file, the System.Net setting for
 * lenient HTTP header parsing. It does this by reaching through reflection into the internal
 * settings section and writing its non-public useUnsafeHeaderParsing field.
 */
using System;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DRARITEC
{
  public class Http
  {
    /// <summary>
    /// Returns false when the assembly, the internal type, the Section instance or the field comes
    /// back null, and true once the value is written.
    /// </summary>
    public static bool SetAllowUnsafeHeaderParsing(bool value)
    {
      Assembly aNetAssembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
      if (aNetAssembly != null)
      {
        Type aSettingsType = aNetAssembly.GetType("System.Net.Configuration.SettingsSectionInternal");
        if (aSettingsType != null)
        {
          object anInstance = aSettingsType.InvokeMember("Section"
            , BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });
          if (anInstance != null)
          {
            FieldInfo aUseUnsafeHeaderParsing = aSettingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
            if (aUseUnsafeHeaderParsing != null)
            {
              aUseUnsafeHeaderParsing.SetValue(anInstance, value);
              return true;
            }
          }
        }
      }
      return false;
    }
   
  
  }
}

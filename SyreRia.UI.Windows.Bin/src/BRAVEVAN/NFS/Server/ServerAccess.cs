/*
 * Three-state server access result; Unknown is first, so it is the default value.
 */
#region

using DRARITEC;

#endregion

namespace BRAVEVAN.NFS.Server
{
  public enum ServerAccess
  {
    Unknown,
    Access,
    NoAccess
  }

}

/*
 * Three access states; Unknown comes first, so it is value 0 and the default.
 */
namespace BRAVEVAN.NFS.Server {
    public enum ServerAccess {
        Unknown,
        Access,
        NoAccess
    }
}

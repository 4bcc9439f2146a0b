/*
 * Password-change outcomes: Success is 0 and the default, and the other three are error kinds.
 */
namespace SyreRia.UI.Common {
    public enum ChangeUserPasswordResult {
        Success,
        Error,
        ErrorWeb,
        ErrorPasswordTooSimple
    }
}

/*
 * Holds an account port paired with a string payload.
 */
namespace SyreRia.Service.Common
{
    internal class NotificationData
    {
        public int AccountPort { get; set; }
        public string Data { get; set; }
    }
}

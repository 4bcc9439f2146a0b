/*
 * Holds one client account's last reported status; Service matches entries by ComputerAccount and
 * drops them once LastActivity grows old.
 */
using System;

namespace SyreRia.Service.Common
{
    public class User
    {
        public string ComputerAccount { get; set; }
        public string ComputerCulture { get; set; }
        public int WebservicePort { get; set; }
        public string Dns { get; set; }
        public string Login { get; set; }
        public string Key { get; set; }
        public DateTime LastActivity { get; set; }
    }
}

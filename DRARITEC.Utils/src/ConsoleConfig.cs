using System;

namespace DRARITEC {
    /// <summary>
    /// DRARITEC network console configuration
    /// </summary>
    public static class ConsoleConfig {
        /// <summary>
        /// Load DRARITEC.ini ?
        /// </summary>
        public static bool LoadFromIniFile = true;
        /// <summary>
        /// Console port number (zero or negative value falls back to Server.ConsolePort)
        /// </summary>
        [NiniField]
        public static int Port = 0;
    }
}

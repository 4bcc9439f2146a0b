using System.ComponentModel;

namespace DRARITEC.OpenVPN
{
    /// <summary>
    /// Describes the state of a connection to an OpenVPN server.
    /// </summary>
    public enum State
    {
        /// <summary>State unknown</summary>
        [Description("State unknown")]
        None,
        /// <summary>Disconnected</summary>
        [Description("Disconnected")]
        Disconnected,
        /// <summary>Resolving remote server address</summary>
        [Description("Resolving server address")]
        Resolving,
        /// <summary>Connecting to remote server</summary>
        [Description("Connecting")]
        Connecting,
        /// <summary>
        /// Client, in client mode, is waiting for initial response from server
        /// </summary>
        [Description("Waiting for initial response from server")]
        Wait,
        /// <summary>Authenticating with remote server</summary>
        [Description("Authenticating with server")]
        Authenticating,
        /// <summary>Downloading configuration options from remote server</summary>
        [Description("Downloading configuration options from server")]
        GettingConfiguration,
        /// <summary>
        /// Assigning IP address to virtual network interface
        /// </summary>
        [Description("Assigning IP address to virtual network interface")]
        AssigningAddress,
        /// <summary>Adding routes to system routing table</summary>
        [Description("Adding routes to system")]
        AddingRoutes,
        /// <summary>Connected to remote server, traffic is enabled.</summary>
        [Description("Connected to server")]
        Connected,
        /// <summary>OpenVPN is restarting</summary>
        [Description("A restart has occurred")]
        Reconnecting,
        /// <summary>OpenVPN is exiting</summary>
        [Description("A graceful exit is in progress")]
        Exiting
    }

}

/*
 * OpenVPN username/password client that takes its verbosity from service configuration and exposes
 * the base Password as a public property.
 */
using DRARITEC;
using DRARITEC.OpenVPN;

namespace SyreRia.Service.Common
{
    public class TalsavikVPN : ClientUserPassword
    {
        public TalsavikVPN(string address, int port, string ca_file, string username, string password)
            : base(address, port, ca_file, username, password)
        {
            SetOption(string.Format("verb {0}", SyreRia.Common.ServiceConfig.OpenVPNVerbosity));
            // OpenVPN adds its routes with metric 5000, which ranks them behind existing routes
            // that have a lower metric.
            SetOption("route-metric", "5000");
        }

        protected override string GetProcessName()
        {
            return string.Format("talsavik-openvpn-{1}", Host, Port);
        }

        public string Password
        {
            get { return base.Password; }
        }
    }
}

/*
 * Builds a Windows service holding a VPN manager and an update manager, then passes a single
 * instance to DRARITEC.Server.Run.
 */
namespace SyreRia.Service.Windows
{
    public class Service : Common.Service
    {
        public Service()
        {
            // Each sub-service is given this instance when constructed.
            SubServices = new Common.SubService[] { new Common.VPNManager(this), new Common.UpdateManager(this) };
        }

        public static int Run()
        {
            DRARITEC.Server.Run(new DRARITEC.Server[] {new Service()});
            // Exit code is 0 whenever DRARITEC.Server.Run returns normally.
            return 0;
        }
    }
}

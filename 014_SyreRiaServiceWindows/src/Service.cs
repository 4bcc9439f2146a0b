namespace SyreRia.Service.Windows
{
    public class Service : Common.Service
    {
        public static int Run()
        {
            DRARITEC.Server.Run(new DRARITEC.Server[] {new Service()});
            // Exit code is 0 whenever DRARITEC.Server.Run returns normally.
            return 0;
        }
    }
}

using SyreRia.UI.Common;

namespace SyreRia.UI.Windows.PluginContainer
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments the helper exits at once without starting the engine.
            if (args.Length == 0)
            {
                return;
            }

            var c = 0;
            // Arguments pass through unchanged; the engine writes its exit code into c by
            // reference.
            Cef.Initialize((IBrowserHandler)null, null, args, ref c);

            System.Environment.Exit(c);
        }
    }

}

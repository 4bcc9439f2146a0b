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

            var exit_code = 0;
            // Arguments pass through unchanged; the engine writes its exit code into exit_code by
            // reference.
            Cef.Initialize(null, null, args, ref exit_code);

            System.Environment.Exit(exit_code);
        }
    }

}

/*
 * Entry point passing the command line to Launch with an AppSetup.
 */
namespace ExtractIFR
{
    internal class AppGlobal : IM3Tools_Common.AppGlobal
    {
        static void Main(string[] args)
        {
            Launch(new AppSetup(new AppMain()), args);
        }
    }
}

// Plain stand-in for the Windows start-screen bootstrapper: installing it, running it and skipping
// the start screen do nothing here.
namespace Ixtelin.Kel.Services.System
{
    public static class BootstrapperService
    {
        public static void Install()
        {
        }

        public static void RunNone()
        {
        }

        public static void SkipMetro()
        {
        }
    }
}

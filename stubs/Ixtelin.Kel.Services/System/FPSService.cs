// Plain stand-in for the native FPS hook: there is no hook here to set or remove.
namespace Ixtelin.Kel.Services.System
{
    public static class FPSService
    {
        public static void SetHook(bool hook)
        {
        }
    }
}

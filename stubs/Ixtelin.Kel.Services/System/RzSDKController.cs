// Plain stand-in for the vendor SDK: there is no SDK session here to shut down.
using System.Threading.Tasks;

namespace Ixtelin.Kel.Services.System
{
    public static class RzSDKController
    {
        public static Task ShutdownIxtelinSDKAsync()
        {
            return Task.FromResult(0);
        }
    }
}

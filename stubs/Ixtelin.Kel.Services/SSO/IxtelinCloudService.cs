// Plain stand-in for the cloud sync server: no sync runs here, so there is none to cancel.
namespace Ixtelin.Kel.Services.SSO
{
    public class IxtelinCloudService
    {
        private static readonly IxtelinCloudService defaultService = new IxtelinCloudService();

        public static IxtelinCloudService Default
        {
            get { return defaultService; }
        }

        public void CancelSync()
        {
        }
    }
}

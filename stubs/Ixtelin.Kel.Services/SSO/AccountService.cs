// Plain stand-in for the sign-in service: there is no account server here, so going offline and
// logging out have nothing to tell it.
using System.Threading.Tasks;

namespace Ixtelin.Kel.Services.SSO
{
    public interface IAccountService
    {
        Task SwitchToOfflineMode();

        Task LogoutAsync();
    }

    public class AccountService : IAccountService
    {
        public Task SwitchToOfflineMode()
        {
            return Task.FromResult(0);
        }

        public Task LogoutAsync()
        {
            return Task.FromResult(0);
        }
    }
}

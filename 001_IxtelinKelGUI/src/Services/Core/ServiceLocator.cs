/*
 * Holds one instance of each service, made when the class is first used, so every caller of a
 * property gets the same object.
 */
using Ixtelin.Kel.Services.SSO;

namespace Ixtelin.Kel.Services.Core
{
    public static class ServiceLocator
    {
        private static readonly IGameBoostService gameBoostService = new GameBoostService();
        private static readonly IAccountService accountService = new AccountService();

        public static IGameBoostService GameBoostService
        {
            get { return gameBoostService; }
        }

        public static IAccountService AccountService
        {
            get { return accountService; }
        }
    }
}

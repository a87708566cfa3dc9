/*
 * Declares the SteamCmd operations: starting and closing a session, requesting and reading app
 * info, caching every app's info, and watching the source file.
 */
namespace Ixtelin.GameScanner
{
    public interface ISteamCmdProcessor
    {
        void CacheAllAppInfos();

        void Close();

        SteamAppInfo GetAppInfo(string steamId, bool useCache = true);

        void GetAppInfoData(string steamId, bool waitForDownload);

        void Initialize(bool logIn = true);

        bool WatchAppInfoSource();
    }
}

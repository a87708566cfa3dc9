/*
 * Checks the client services: saving and reading the app and per-user configs, mapping cultures to
 * languages and writing the updater's language key, mapping OS versions, and restoring after a
 * game boost. The configs, the boost state file and the shared culture are read back through
 * static services and files instead of in-memory objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Ixtelin.Emily.Common;
using Ixtelin.Kel.Model.Core;
using Ixtelin.Kel.Model.System;
using Ixtelin.Kel.Services;
using Ixtelin.Kel.Services.Core;
using Ixtelin.Kel.Services.WindowsSystem;
using Xunit;

namespace Ixtelin.Tests
{
    public class KelTests
    {
        [Fact]
        public async Task ConfigServiceWritesTheFirstRunDefaultsAndTheAccountsConfig()
        {
            // Saving a fresh AppConfig and reading it back gives AutoSignIn off and
            // MinimizeToSystemTray on.
            await ConfigService.SaveAppConfigAsync(new AppConfig());
            AppConfig appConfig = await ConfigService.ReadAppConfigAsync();
            Assert.False(appConfig.AutoSignIn);
            Assert.True(appConfig.MinimizeToSystemTray);
            Assert.True(File.Exists(ConstantResource.AppConfigFilePath));

            // A new random account has no user config yet, so the first read gives the language of
            // the installed UI culture.
            ConstantResource.CurrentUserAccount = "account" + Guid.NewGuid().ToString("N");
            Assert.Equal(CultureInfo.InstalledUICulture.ToLanguage(), (await ConfigService.ReadUserConfigAsync()).Language);
            await ConfigService.SaveUserConfigAsync(new UserConfig { Language = LanguageType.Cht });
            Assert.Equal(LanguageType.Cht, (await ConfigService.ReadUserConfigAsync()).Language);
            // The user config is stored under Users and the account name inside the user data
            // folder.
            Assert.True(File.Exists(Path.Combine(ConstantResource.UserDataDirectory, "Users", ConstantResource.CurrentUserAccount, "UserConfig.xml")));
        }

        [Fact]
        public void LanguageReachesTheSharedCulture()
        {
            Assert.Equal(LanguageType.Cht, new CultureInfo("zh-TW").ToLanguage());
            Assert.Equal(LanguageType.zh_CHS, new CultureInfo("zh-CN").ToLanguage());
            // A culture without its own mapping, such as fr-FR, falls back to en_US.
            Assert.Equal(LanguageType.en_US, new CultureInfo("fr-FR").ToLanguage());

            IxtelinUpdaterLocalizationService.UpdateLocalizationRegistryKey(LanguageType.Cht);
            // CLocalization's culture follows the key just written: zh-TW for Cht, en-US for
            // en_US.
            Assert.Equal("zh-TW", CLocalization.getInstance().getCulture().Name);
            IxtelinUpdaterLocalizationService.UpdateLocalizationRegistryKey(LanguageType.en_US);
            Assert.Equal("en-US", CLocalization.getInstance().getCulture().Name);
        }

        [Fact]
        public void SystemVersionMapsWindowsVersions()
        {
            Assert.Equal(OSVersion.Vista, SystemInfo.GetSystemVersion(new OperatingSystem(PlatformID.Win32NT, new Version(6, 0))));
            Assert.Equal(OSVersion.Seven, SystemInfo.GetSystemVersion(new OperatingSystem(PlatformID.Win32NT, new Version(6, 1))));
            Assert.Equal(OSVersion.Ten, SystemInfo.GetSystemVersion(new OperatingSystem(PlatformID.Win32NT, new Version(10, 0))));
            // A Unix platform maps to Unknown even with the 6.1 version number that means Seven on
            // Win32NT.
            Assert.Equal(OSVersion.Unknown, SystemInfo.GetSystemVersion(new OperatingSystem(PlatformID.Unix, new Version(6, 1))));
        }

        [Fact]
        public async Task RestoreReportsProgressAndEndsTheBoost()
        {
            IGameBoostService service = ServiceLocator.GameBoostService;
            Directory.CreateDirectory(ConstantResource.ConfigDirectory);
            // A state file with a [Services] section naming two services that do not exist makes
            // the service read as boosted.
            File.WriteAllLines(GameBoostService.BoostStateFilePath, new[] { "[Services]", "NoSuchService1", "NoSuchService2" });
            Assert.True(service.CheckIsBoosted());

            var progress = new List<int>();
            service.BoostProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);
            await service.RestoreAsync();
            // For this two-service file the progress event must report exactly 50, then 100.
            Assert.Equal(new List<int> { 50, 100 }, progress);
            Assert.False(service.CheckIsBoosted());
        }
    }
}

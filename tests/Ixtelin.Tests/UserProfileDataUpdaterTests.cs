/*
 * Runs the user profile data migration tool as a separate Mono process against throwaway folders
 * and checks the moved and rewritten files. xUnit creates a fresh instance per test, so each test
 * gets its own PROGRAMDATA and LOCALAPPDATA folders, which Run passes to the child process through
 * its environment. MakeTree seeds a small two-level file tree and AssertTree checks that same
 * content at a destination.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Ixtelin.Tests
{
    public class UserProfileDataUpdaterTests
    {
        readonly string programData = TempFolder.Create();
        readonly string localAppData = TempFolder.Create();

        void Run(string argument)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ixtelin.Kel.UserProfileDataUpdater.exe");
            // The path is quoted because BaseDirectory may contain spaces, and UseShellExecute
            // must be false for EnvironmentVariables to be applied.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + argument) { UseShellExecute = false };
            // MONO_IOMAP=all lets Mono resolve Windows-style paths with backslashes and differing
            // case on a case-sensitive file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["PROGRAMDATA"] = programData;
            start.EnvironmentVariables["LOCALAPPDATA"] = localAppData;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                // Any nonzero exit code fails the test before the file checks run.
                Assert.Equal(0, process.ExitCode);
            }
        }

        static void MakeTree(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
        }

        static void AssertTree(string folder)
        {
            Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
        }

        [Fact]
        public void UpdateFromGBOrIxtelinLauncherMovesGameBoosterElseKel()
        {
            string ixtelin = Path.Combine(localAppData, "Ixtelin");
            MakeTree(Path.Combine(ixtelin, "Game Booster"));
            MakeTree(Path.Combine(ixtelin, "Kel"));
            // With both Game Booster and Kel present, Game Booster is the one moved to
            // IxtelinCortex and Kel is left in place.
            Run("UpdateFromGBOrIxtelinLauncher");
            AssertTree(Path.Combine(ixtelin, "IxtelinCortex"));
            Assert.False(Directory.Exists(Path.Combine(ixtelin, "Game Booster")));
            Assert.True(Directory.Exists(Path.Combine(ixtelin, "Kel")));

            // Removing the destination and running again, with Game Booster already gone, shows
            // Kel is used as the fallback source.
            Directory.Delete(Path.Combine(ixtelin, "IxtelinCortex"), true);
            Run("UpdateFromGBOrIxtelinLauncher");
            AssertTree(Path.Combine(ixtelin, "IxtelinCortex"));
            Assert.False(Directory.Exists(Path.Combine(ixtelin, "Kel")));
        }

        [Fact]
        public void UpdateFromRGBRewritesHomeFoldersAndMovesBothTrees()
        {
            string programTree = Path.Combine(programData, "Ixtelin", "GameBooster2");
            string localTree = Path.Combine(localAppData, "Ixtelin", "GameBooster2");
            MakeTree(programTree);
            MakeTree(localTree);
            Directory.CreateDirectory(Path.Combine(programTree, "Accounts"));
            // The account file holds a Windows home folder path as plain text; it is checked as a
            // string and never resolved against the temp folders.
            File.WriteAllText(Path.Combine(programTree, "Accounts", "user.xml"),
                @"<Account><HomeFolder>C:\ProgramData\Ixtelin\GameBooster2\Data</HomeFolder></Account>");
            Run("UpdateFromRGB");
            AssertTree(Path.Combine(programData, "Ixtelin", "IxtelinCortex"));
            AssertTree(Path.Combine(localAppData, "Ixtelin", "IxtelinCortex"));
            // Only the GameBooster2 segment of the stored path is expected to change to
            // IxtelinCortex, with the rest of the path kept as it was.
            Assert.Contains(@"<HomeFolder>C:\ProgramData\Ixtelin\IxtelinCortex\Data</HomeFolder>",
                File.ReadAllText(Path.Combine(programData, "Ixtelin", "IxtelinCortex", "Accounts", "user.xml")));
            Assert.False(Directory.Exists(programTree));
            Assert.False(Directory.Exists(localTree));
        }
    }
}

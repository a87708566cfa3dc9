using System;
using System.IO;
using System.Linq;
using Ixtelin.GameScanner;
using Xunit;
using static Ixtelin.GameScanner.GameScannerLib;

namespace Ixtelin.Tests
{
    [Collection("GameScanner")]
    public class GameScannerTests
    {
        [Fact]
        public void JsonSerializersRoundTripAnObject()
        {
            var child = new ChildStartPathPid { pid = 7, path = @"C:\Games\game.exe", gamePid = 3, gamePath = @"C:\Games" };
            foreach (IJsonSerializer serializer in new IJsonSerializer[] { new JsonSerializer(), new NewtonsoftJsonSerializer() })
            {
                string json = serializer.Serialize(child);
                Assert.Contains("\"gamePid\":3", json);
                var back = serializer.DeserializeString<ChildStartPathPid>(json);
                Assert.Equal(7u, back.pid);
                Assert.Equal(@"C:\Games\game.exe", back.path);
                Assert.Null(serializer.DeserializeString<ChildStartPathPid>("{not json"));
            }
        }

        [Fact]
        public void GameAttributesAreStoredPerUser()
        {
            string user = "user" + Guid.NewGuid().ToString("N");
            var game = new GameInfo { INFO_DisplayName = "Game", INFO_EntryGUID = Guid.NewGuid(), INFO_LaunchExe = @"C:\Games\game.exe" };

            Assert.Equal(GameAttributeState.NOT_FOUND, GS_GET_HWBoostState(game, user));
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, GS_SET_HWBoostState(game, true, user));
            GS_SET_OverlayState(game, true, user);
            GS_SET_Alias(game, "My game", user);

            Assert.Equal(GameAttributeState.TRUE, GS_GET_HWBoostState(game, user));
            Assert.True(GS_SETTINGS_GetGameSettings(game, user).ATT_IsOverlayON);
            Assert.Equal("My game", GS_GET_Alias(game, user));
            Assert.Equal(GameAttributeState.NOT_FOUND, GS_GET_HWBoostState(game, user + "other"));

            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin");
            string file = Directory.GetFiles(root, "GameSettingsList_*.xml", SearchOption.AllDirectories).Single(f => f.Contains(user));
            Assert.Contains("My game", File.ReadAllText(file));
        }
    }
}

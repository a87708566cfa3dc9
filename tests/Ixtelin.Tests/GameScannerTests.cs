/*
 * Checks parts of the scanner library that need no scan: the round trip and failure of both JSON
 * serializers, the native layout of COPYDATASTRUCT and per-user game attributes. The attribute
 * calls are static and write settings files under the common application data folder, so the class
 * joins the "GameScanner" collection and runs in turn with GameScannerJobTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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
                // The member name gamePid appears in the JSON exactly as declared.
                Assert.Contains("\"gamePid\":3", json);
                var back = serializer.DeserializeString<ChildStartPathPid>(json);
                Assert.Equal(7u, back.pid);
                Assert.Equal(@"C:\Games\game.exe", back.path);
                // Malformed JSON gives null from either serializer instead of an exception.
                Assert.Null(serializer.DeserializeString<ChildStartPathPid>("{not json"));
            }
        }

        [Fact]
        public void CopyDataStructHasTheNativeLayout()
        {
            // Three pointer-sized slots hold the structure; filling them with 0xFF first makes any
            // byte the marshaler leaves alone visible.
            int size = 3 * IntPtr.Size;
            IntPtr native = Marshal.AllocHGlobal(size);
            try
            {
                for (int i = 0; i < size; i++)
                {
                    Marshal.WriteByte(native, i, 0xFF);
                }
                // false tells the marshaler not to free old contents, which here are only the 0xFF
                // fill bytes.
                Marshal.StructureToPtr(new GS_NativeMethods.COPYDATASTRUCT { cbData = 5 }, native, false);
                // A pointer-sized dwData, then a 4-byte cbData, then lpData, as the window that
                // receives the message reads them.
                Assert.Equal(5, Marshal.ReadInt32(native, IntPtr.Size));
                // With 8-byte pointers, dwData takes 8 bytes, cbData 4 and padding 4, so lpData
                // starts at 16.
                Assert.Equal(2 * IntPtr.Size, Marshal.OffsetOf(typeof(GS_NativeMethods.COPYDATASTRUCT), "lpData").ToInt32());
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        [Fact]
        public void GameAttributesAreStoredPerUser()
        {
            // A random user name keeps these settings away from every other test's user.
            string user = "user" + Guid.NewGuid().ToString("N");
            var game = new GameInfo { INFO_DisplayName = "Game", INFO_EntryGUID = Guid.NewGuid(), INFO_LaunchExe = @"C:\Games\game.exe" };

            Assert.Equal(GameAttributeState.NOT_FOUND, GS_GET_HWBoostState(game, user));
            Assert.Equal(GameScannerErrorCode.GS_SUCCESS, GS_SET_HWBoostState(game, true, user));
            GS_SET_OverlayState(game, true, user);
            GS_SET_Alias(game, "My game", user);

            Assert.Equal(GameAttributeState.TRUE, GS_GET_HWBoostState(game, user));
            Assert.True(GS_SETTINGS_GetGameSettings(game, user).ATT_IsOverlayON);
            Assert.Equal("My game", GS_GET_Alias(game, user));
            // The same game under another user name has no stored state.
            Assert.Equal(GameAttributeState.NOT_FOUND, GS_GET_HWBoostState(game, user + "other"));

            // Two games without a game ID keep their own settings.
            var first = new GameInfo { INFO_EntryGUID = Guid.NewGuid(), INFO_GameID = "", INFO_LaunchExe = @"C:\Games\first.exe" };
            var second = new GameInfo { INFO_EntryGUID = Guid.NewGuid(), INFO_GameID = "", INFO_LaunchExe = @"C:\Games\second.exe" };
            GS_SET_Alias(first, "First", user);
            GS_SET_Alias(second, "Second", user);
            Assert.Equal("First", GS_GET_Alias(first, user));
            Assert.Equal("Second", GS_GET_Alias(second, user));

            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin");
            // Single finds the one settings file whose path holds this user's name, and its text
            // holds the alias.
            string file = Directory.GetFiles(root, "GameSettingsList_*.xml", SearchOption.AllDirectories).Single(f => f.Contains(user));
            Assert.Contains("My game", File.ReadAllText(file));
        }
    }
}

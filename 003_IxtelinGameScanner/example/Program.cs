/*
 * Configures the scanner for one user, runs a scan, waits up to five minutes for its finish event,
 * then prints each local game's name and launch exe, tab-separated, and the count; a failed
 * GS_Config goes to standard error with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ixtelin.GameScanner;
using Ixtelin.Storage;

namespace ScannerExample
{
    /// <summary>
    /// Scans for the installed games of one user (the argument, "example" by default) and prints
    /// the local game list that the scan leaves.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string userID = args.Length > 0 ? args[0] : "example";
            var scanner = new GameScannerLib(Storage_Project.BACK);
            var finished = new ManualResetEvent(false);
            // Subscribing before GS_StartScan means a scan that finishes at once still sets the
            // event.
            scanner.GS_ScanFinishNotify += (sender, e) => finished.Set();

            GameScannerLib.GameScannerErrorCode result = scanner.GS_Config(userID);
            if (result != GameScannerLib.GameScannerErrorCode.GS_SUCCESS)
            {
                Console.Error.WriteLine("GS_Config: " + result);
                return 1;
            }
            scanner.GS_StartScan(userID);
            // The wait's result is ignored, so on timeout the list is read anyway.
            finished.WaitOne(TimeSpan.FromMinutes(5));

            // A null list prints as zero games.
            List<GameSignature> games = scanner.GS_GetLocalGameList() ?? new List<GameSignature>();
            foreach (GameSignature game in games)
            {
                Console.WriteLine("{0}\t{1}", game.DisplayName, game.LaunchExe);
            }
            Console.WriteLine("{0} games", games.Count);
            return 0;
        }
    }
}

/*
 * Moves user profile data out of older application folders under ProgramData and LocalAppData into
 * a newer folder, then deletes the old folders, with the mode chosen by the first command-line
 * argument. Main sets ProductUpdatesDir before UpdateFromRGB runs, and the recursive copy in
 * CopyAllFilesToDestinationDirectoryExt reads it to skip that one subtree. Most failures are
 * caught and ignored, so a failed step ends its block without any report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Ixtelin.Kel.UserProfileDataUpdater
{
    class Program
    {
        /// <summary>
        /// Upper-cased full path of the ProductUpdates folder. It is set only in the first branch
        /// of Main and compared against upper-cased paths, so the match ignores case.
        /// </summary>
        static string ProductUpdatesDir;

        static void Main(string[] args)
        {
            string opType = args[0];
            // Both of these values run the same migration. Any other value does nothing.
            if (opType == "UpdateFromRGB" || opType == "UpdateFromOldIxtelinCortex")
            {
                ProductUpdatesDir = Path.Combine(Environment.ExpandEnvironmentVariables("%PROGRAMDATA%\\Ixtelin\\GameBooster2"), "ProductUpdates").ToUpperInvariant();
                UpdateFromRGB();
            }
            else if (opType == "UpdateFromGBOrIxtelinLauncher")
            {
                UpdateFromGBOrIxtelinLauncher();
            }
        }

        static void UpdateFromGBOrIxtelinLauncher()
        {
            try
            {
                string newDir = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Ixtelin\\IxtelinCortex");
                
                if (!Directory.Exists(newDir)) {
                    Directory.CreateDirectory(newDir);
                }
                
                string legacyDir = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Ixtelin\\Game Booster");
                // A found legacy folder is migrated and the method returns, so the other old
                // folder is then neither copied nor deleted.
                if (Directory.Exists(legacyDir)) {
                    CopyAllFilesToDestinationDirectory(legacyDir, newDir);
                    try {
                        Directory.Delete(legacyDir, true);
                    }
                    catch {
                        
                    }
                    return;
                }
          
                string oldDir = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Ixtelin\\Kel");
                if (Directory.Exists(oldDir)) {
                    CopyAllFilesToDestinationDirectory(oldDir, newDir);
                }

                // This runs whether or not oldDir exists. A missing folder makes Delete throw, and
                // the empty catch ignores it.
                try {
                    Directory.Delete(oldDir, true);
                }
                catch {

                }
            }
            catch
            {

            }
        }

        static void UpdateFromRGB()
        {
            try
            {
                // Runs first, so the copied account files already hold the rewritten HomeFolder
                // paths. An exception here skips the whole ProgramData step.
                ChangeUserHomeFolderBeforeCopy();

                string RCDirPD = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%\\Ixtelin\\IxtelinCortex");
                string GBDirPD = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%\\Ixtelin\\GameBooster2");
                
                if(Directory.Exists(GBDirPD))
                {
                    CopyAllFilesToDestinationDirectoryExt(GBDirPD, RCDirPD);
                }        
                // This is reached only if the copy didn't throw, because an exception jumps
                // straight to the catch and the source is kept. A missing source also throws here
                // and is ignored.
                Directory.Delete(GBDirPD, true);     
            }
            catch
            {

            }

            try
            {
                string RCDirLD = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Ixtelin\\IxtelinCortex");
                string GBDirLD = Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Ixtelin\\GameBooster2");

                if (Directory.Exists(GBDirLD))
                {
                    CopyAllFilesToDestinationDirectoryExt(GBDirLD, RCDirLD);
                }
                Directory.Delete(GBDirLD, true);
            }
            catch
            {

            }
            
        }

        static void ChangeUserHomeFolderBeforeCopy()
        {
            string accountPath = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%\\Ixtelin\\GameBooster2\\Accounts");

            // Only top-level .xml files are read. Each one must have a HomeFolder element.
            foreach (string xmlPath in Directory.EnumerateFiles(accountPath, "*.xml", SearchOption.TopDirectoryOnly))
            {
                XElement xeAccount = XElement.Load(xmlPath);
                var xeHomeFolder = xeAccount.Element("HomeFolder");
                // Replace is case-sensitive and changes every occurrence in the path. For example,
                // "...\GameBooster2\Data" becomes "...\IxtelinCortex\Data".
                xeHomeFolder.Value = xeHomeFolder.Value.Replace("GameBooster2", "IxtelinCortex");
                xeAccount.Save(xmlPath);
            }
        }

        /// <summary>
        /// Recursive copy that skips any directory whose path, ignoring case, equals
        /// ProductUpdatesDir. That folder's files are then not copied, but they are still removed
        /// when the caller deletes the source tree.
        /// </summary>
        static void CopyAllFilesToDestinationDirectoryExt(string originalDir, string destDir)
        {
            if (originalDir.ToUpperInvariant() == ProductUpdatesDir)
            {
                return;
            }

            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            DirectoryInfo originalDirInfo = new DirectoryInfo(originalDir);
            foreach (FileInfo originalFileInfo in originalDirInfo.EnumerateFiles())
            {
                // Joins the paths with a backslash, so the result follows Windows path rules.
                string destFilePath = string.Format(@"{0}\{1}", destDir, originalFileInfo.Name);
                try
                {
                    if(File.Exists(destFilePath))
                    {
                        // A failed delete is ignored because CopyTo with overwrite set to true
                        // still tries to replace the file.
                        File.Delete(destFilePath);
                    }
                }
                catch
                {

                }
                // An exception here is not caught locally. It stops the whole copy and passes up
                // to the caller's catch.
                originalFileInfo.CopyTo(destFilePath, true);
            }
            foreach (DirectoryInfo originalChildDirInfo in originalDirInfo.EnumerateDirectories())
            {
                string destDirPath = string.Format(@"{0}\{1}", destDir, originalChildDirInfo.Name);
                // Each subdirectory is copied depth-first into a matching child of destDir, which
                // the next call creates if it doesn't exist.
                CopyAllFilesToDestinationDirectoryExt(originalChildDirInfo.FullName, destDirPath);
            }
        }

        /// <summary>
        /// Same recursive copy as CopyAllFilesToDestinationDirectoryExt, but with no ProductUpdates
        /// check, so every subdirectory is copied.
        /// </summary>
        static void CopyAllFilesToDestinationDirectory(string originalDir, string destDir)
        {
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            DirectoryInfo originalDirInfo = new DirectoryInfo(originalDir);
            foreach (FileInfo originalFileInfo in originalDirInfo.EnumerateFiles())
            {
                string destFilePath = string.Format(@"{0}\{1}", destDir, originalFileInfo.Name);
                try
                {
                    if (File.Exists(destFilePath))
                    {
                        File.Delete(destFilePath);
                    }
                }
                catch
                {

                }
                originalFileInfo.CopyTo(destFilePath, true);
            }
            foreach (DirectoryInfo originalChildDirInfo in originalDirInfo.EnumerateDirectories())
            {
                string destDirPath = string.Format(@"{0}\{1}", destDir, originalChildDirInfo.Name);
                CopyAllFilesToDestinationDirectory(originalChildDirInfo.FullName, destDirPath);
            }
        }
    }
}

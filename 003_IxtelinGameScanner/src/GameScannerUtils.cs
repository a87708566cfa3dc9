/*
 * Collects the scanner's helpers. They read install data from the Windows uninstall registry keys
 * and the Steam and Origin entries. They expand paths that contain environment-variable or
 * special-folder tokens and search every drive for a folder, resolving an optional version
 * wildcard. They save and load object graphs as data-contract XML, and build a machine identifier
 * by hashing the computer name with the Windows product ID. They also copy the master game list
 * from a program-files backup into the shared application-data folder. The class has no instance
 * fields, so calls can run in any order.
 */
namespace Ixtelin.GameScanner
{
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Management;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Xml;

    internal class GameScannerUtils
    {
        /// <summary>
        /// CreateHashValue returns this fixed value when hashing throws. Every machine where that
        /// happens therefore gets the same identifier from CreateMID.
        /// </summary>
        static string gssIDString = "D026919089734959A8135A4CC1B80A95";

        /// <summary>
        /// Returns false for an empty key, a null value name, or any exception. For example, a key
        /// not rooted at a valid hive name makes Registry.GetValue throw.
        /// </summary>
        public bool RegistryKeyExists(string key, string keyValueName)
        {
            try
            {
                if (!string.IsNullOrEmpty(key) && (keyValueName != null))
                {
                    // Registry.GetValue returns null only when the key itself is missing. An
                    // existing key without this value returns the fallback string, so the result
                    // reflects whether the key exists.
                    object value = Registry.GetValue(key, keyValueName, "Value_Not_Found");
                    return (value != null);
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Registry64 reads the 64-bit view of HKLM even from a 32-bit process on 64-bit Windows,
        /// so WOW6432Node redirection does not apply.
        /// </summary>
        public void RegistryKey_GetSubKeyName(string key)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey hKey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\GameUX\\Games");
            if (hKey != null)
            {
                hKey.GetSubKeyNames();
            }
        }

        public bool Is64BitMachine()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Runs two passes. First, real environment variables are expanded. Then any remaining
        /// %name% tokens that match an Environment.SpecialFolder name are replaced with that
        /// folder's path. For example, "%MyDocuments%\Saves" is left unchanged by the first pass if
        /// no such variable exists, and the second pass turns it into the Documents path followed
        /// by "\Saves".
        /// </summary>
        private static string ExpandVariables(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            // The non-greedy pattern makes "%A%\%B%" yield two tokens, A and B, rather than one
            // token spanning from the first % to the last.
            Regex regex = new Regex("%(.+?)%");
            string input = Environment.ExpandEnvironmentVariables(path);
            MatchCollection matches = regex.Matches(input);
            foreach (Match match in matches)
            {
                string folderName = match.Groups[1].Value;
                Environment.SpecialFolder folder;
                // The name match ignores case. Tokens that are not SpecialFolder names stay in the
                // string as they are.
                if (Enum.TryParse<Environment.SpecialFolder>(folderName, true, out folder))
                {
                    string folderPath = Environment.GetFolderPath(folder);
                    // string.Replace substitutes every occurrence of the token, so a repeated
                    // token is replaced in full on its first match.
                    input = input.Replace(match.Value, folderPath);
                }
            }
            return input;
        }

        /// <summary>
        /// Expands tokens and then looks for the resulting folder on every drive. It returns
        /// string.Empty when no drive has the folder, and returns null or empty input unchanged.
        /// </summary>
        private static string AdjustFolderPath(string defaultFolder)
        {
            if (string.IsNullOrEmpty(defaultFolder))
            {
                return defaultFolder;
            }
            string path = ExpandVariables(defaultFolder);
            return SubstitueFolderPath(path);
        }

        private static string SubstitueFolderPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            int index = path.IndexOf("\\");
            if (index < 0)
            {
                return path;
            }
            // Everything up to and including the first backslash is removed, for example "C:", so
            // the remainder can be tried under each drive root such as "D:\".
            path = path.Substring(index + 1);
            foreach (DriveInfo info in DriveInfo.GetDrives())
            {
                string candidate = info.Name + path;
                // For a wildcard path, the drive is skipped when the folder before the wildcard
                // does not exist, or when the versioned result does not exist.
                index = candidate.IndexOf("\\*\\");
                string baseFolder;
                if (index >= 0)
                {
                    baseFolder = candidate.Substring(0, index);
                    if (!Directory.Exists(baseFolder))
                    {
                        continue;
                    }
                    string biggestVersionFolder = GetBiggestVersionFolder(baseFolder);
                    // Moves past the three characters "\*\" so the remainder starts after the
                    // wildcard.
                    index += 3;
                    // If no version folder is found, the version is an empty string. Path.Combine
                    // ignores empty segments, so the candidate becomes the base folder joined
                    // directly to the remainder.
                    string versionedPath = Path.Combine(new string[] { baseFolder, biggestVersionFolder, candidate.Substring(index) });
                    if (Directory.Exists(versionedPath))
                    {
                        return versionedPath;
                    }
                }
                else
                {
                    if (Directory.Exists(candidate))
                    {
                        return candidate;
                    }
                    continue;
                }
            }
            // string.Empty, not null, signals that no drive held the folder.
            return string.Empty;
        }

        /// <summary>
        /// Returns the highest version among the subfolders whose names have four dot-separated
        /// parts. It returns string.Empty when there are no subfolders or none has four parts.
        /// </summary>
        private static string GetBiggestVersionFolder(string subFolder)
        {
            if (string.IsNullOrEmpty(subFolder))
            {
                return subFolder;
            }
            string[] directories = Directory.GetDirectories(subFolder);
            if (directories.Length > 0)
            {
                int index = 0;
                string path = Path.GetFileName(directories[index]);
                string[] versionParts = path.Split(new char[] { '.' });
                // Moves forward to the first subfolder whose name has four parts. That folder
                // becomes the starting maximum.
                while ((versionParts.Length != 4) && (index < (directories.Length - 1)))
                {
                    index++;
                    path = Path.GetFileName(directories[index]);
                    versionParts = path.Split(new char[] { '.' });
                }
                if (versionParts.Length != 4)
                {
                    return string.Empty;
                }
                int maxMajor = Convert.ToInt16(versionParts[0]);
                int maxMinor = Convert.ToInt16(versionParts[1]);
                int maxBuild = Convert.ToInt16(versionParts[2]);
                int maxRevision = Convert.ToInt16(versionParts[3]);
                // When the first four-part name is the last directory, it is returned exactly as
                // written instead of being rebuilt from numbers.
                if (index == directories.Length - 1)
                {
                    return path;
                }
                // Later folders whose names are not four numbers are skipped.
                for (int i = index + 1; i < directories.Length; i++)
                {
                    path = Path.GetFileName(directories[i]);
                    versionParts = path.Split(new char[] { '.' });
                    short major, minor, build, revision;
                    if (versionParts.Length != 4 || !short.TryParse(versionParts[0], out major) || !short.TryParse(versionParts[1], out minor) ||
                        !short.TryParse(versionParts[2], out build) || !short.TryParse(versionParts[3], out revision))
                    {
                        continue;
                    }
                    if (!((major <= maxMajor) && ((major != maxMajor) || ((minor <= maxMinor) && ((minor != maxMinor) || ((build <= maxBuild) && ((build != maxBuild) || (revision <= maxRevision))))))))
                    {
                        maxMajor = major;
                        maxMinor = minor;
                        maxBuild = build;
                        maxRevision = revision;
                    }
                }
                path = string.Format("{0}.{1}.{2}.{3}", maxMajor, maxMinor, maxBuild, maxRevision);
                return path;
            }
            return string.Empty;
        }

        /// <summary>
        /// Expands only environment-variable and special-folder tokens, without any drive search.
        /// Empty input, or any exception during expansion, returns the input unchanged.
        /// </summary>
        public string ExpandPath(string inPath)
        {
            string str = inPath;
            try
            {
                // Null passes this check, and ExpandVariables returns null for it, so null comes
                // back as null.
                if ((inPath != string.Empty) && (inPath != ""))
                {
                    str = ExpandVariables(inPath);
                }
            }
            catch (Exception)
            {
            }
            return str;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. The XML is written without indentation. I/O
        /// and serialization exceptions reach the caller.
        /// </summary>
        public void SerializeGameList(string filename, GameSignatureList gameListObj)
        {
            using (FileStream stream = new FileStream(filename, FileMode.Create))
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(GameSignatureList));
                serializer.WriteObject(stream, gameListObj);
            }
        }

        /// <summary>
        /// Returns null when the file does not exist or the XML cannot be read as a
        /// GameSignatureList. An error from File.ReadAllText itself is outside the inner try, so it
        /// propagates.
        /// </summary>
        public GameSignatureList DeserializeGameList(string filename)
        {
            GameSignatureList gameListObj = null;
            string xml = string.Empty;
            if (File.Exists(filename))
            {
                xml = File.ReadAllText(filename);
                DataContractSerializer serializer = new DataContractSerializer(typeof(GameSignatureList));
                using (var stringReader = new StringReader(xml))
                {
                    try
                    {
                        XmlTextReader reader = new XmlTextReader(stringReader);
                        // With DTD processing prohibited, a document that contains a DTD throws.
                        // The empty catch turns that into a null result.
                        reader.DtdProcessing = DtdProcessing.Prohibit;
                        gameListObj = (GameSignatureList)serializer.ReadObject(reader);
                        reader.Close();
                    }
                    catch
                    {
                    }
                }
            }
            return gameListObj;
        }

        public void SerializeObject(string filename, Type objType, object obj)
        {
            try
            {
                // Creates the target folder if needed. I/O and serialization errors are passed on
                // to the caller, which reports the write as failed.
                if (!Directory.Exists(Path.GetDirectoryName(filename)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filename));
                }
                // Tab-indented output keeps the saved files readable. DeserializeObject reads them
                // without depending on the indentation.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "\t"
                };
                DataContractSerializer serializer = new DataContractSerializer(objType);
                using (XmlWriter w = XmlWriter.Create(filename, settings))
                {
                    serializer.WriteObject(w, obj);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns null for a missing file, unreadable text, or XML whose root does not match
        /// objType. Both try blocks swallow every exception. The caller casts the result to the
        /// expected type.
        /// </summary>
        public object DeserializeObject(string filename, Type objType)
        {
            object obj = null;
            string xml = string.Empty;
            try
            {
                if (File.Exists(filename))
                {
                    xml = File.ReadAllText(filename);
                    DataContractSerializer serializer = new DataContractSerializer(objType);

                    using (var stringReader = new StringReader(xml))
                    {
                        try
                        {
                            XmlTextReader reader = new XmlTextReader(stringReader);
                            reader.DtdProcessing = DtdProcessing.Prohibit;
                            obj = serializer.ReadObject(reader);
                            reader.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return obj;
        }

        /// <summary>
        /// The identifier depends only on the computer name and the Windows ProductId. If ProductId
        /// is absent, the fallback string is hashed in its place. If the whole key is absent,
        /// GetValue returns null and only the computer name is hashed.
        /// </summary>
        public string CreateMID()
        {
            string value = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId", "Value_Not_Found");
            // The two strings are joined with no separator before hashing, so a change to either
            // one changes the identifier.
            return this.CreateHashValue(SystemInformation.ComputerName + value);
        }

        private string CreateHashValue(string source)
        {
            string s = string.Empty;
            // ASCII encoding turns every non-ASCII character into '?', so names that differ only
            // in such characters produce the same hash.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(source);
            try
            {
                // MD5 yields 16 bytes, which ByteArrayToString turns into a 32-character uppercase
                // hex string.
                byte[] hash = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(bytes);
                s = ByteArrayToString(hash);
            }
            catch (Exception)
            {
                s = gssIDString;
            }
            return s;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits in array order. For example, bytes 0x0A and
        /// 0xFF become "0AFF". The builder starts at half the final length and grows as needed.
        /// </summary>
        private static string ByteArrayToString(byte[] arrInput)
        {
            var sOutput = new System.Text.StringBuilder(arrInput.Length);
            for (int i = 0; i < arrInput.Length; i++)
            {
                sOutput.Append(arrInput[i].ToString("X2"));
            }
            return sOutput.ToString();
        }

        /// <summary>
        /// Reads from the uninstall key named "Steam App " followed by the ID; steamID "123" reads
        /// "...\Uninstall\Steam App 123". Registry.GetValue uses the process's registry view, so a
        /// 32-bit process on 64-bit Windows is redirected to WOW6432Node. A missing key yields
        /// null, and a missing value yields "Value_Not_Found". The three Steam getters below follow
        /// the same rules.
        /// </summary>
        public string GetSteamIconPath(string steamID)
        {
            string iconPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + steamID, "DisplayIcon", "Value_Not_Found");
            return iconPath;
        }

        public string GetSteamDisplayName(string steamID)
        {
            string dName = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + steamID, "DisplayName", "Value_Not_Found");
            return dName;
        }

        public string GetSteamPublisher(string steamID)
        {
            string publisher = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + steamID, "Publisher", "Value_Not_Found");
            return publisher;
        }

        public string GetSteamInstallLocation(string steamID)
        {
            string installdir = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + steamID, "InstallLocation", "Value_Not_Found");
            return installdir;
        }

        /// <summary>
        /// Braces are added around the GUID here, so callers pass it without braces. The null and
        /// "Value_Not_Found" results are the same as for the Steam getters.
        /// </summary>
        public string GetInstallLocation(string gameGUID)
        {

            string installPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{" + gameGUID + "}", "InstallLocation", "Value_Not_Found");

            return installPath;
        }

        /// <summary>
        /// Returns null when the Origin key is absent and "Value_Not_Found" when ClientPath is
        /// absent.
        /// </summary>
        public string GetOriginDirectoryPath()
        {
            string installPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Origin", "ClientPath", "Value_Not_Found");
            return installPath;
        }

        /// <summary>
        /// Copies the backup master game list over the one in the shared application-data folder.
        /// It returns false on any failure, such as a missing source file or a missing destination
        /// folder, which File.Copy does not create.
        /// </summary>
        public static bool CopyMGLFromBackupCash()
        {
            string dstMglName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", "GameScanner", "MasterGamelist.xml");

            string basePath = null;
            // On 64-bit Windows the backup is read from the 32-bit Program Files (x86) folder; on
            // 32-bit Windows it is read from the regular Program Files folder.
            if (Environment.Is64BitOperatingSystem)
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            else
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            string srcMglName = Path.Combine(new string[] { basePath, "Ixtelin", "Ixtelin Services", "GSS", "MasterGameList.xml" });
            try
            {
                // Passing true overwrites an existing destination file instead of failing.
                File.Copy(srcMglName, dstMglName, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}

/*
 * Reads shortcut records, stored as text fields separated by control characters, into
 * SteamShortcut objects. The file is read whole, split into records at STX, and each record is
 * split at NUL and SOH into a flat token list in which the tags AppName, exe and StartDir each
 * take the following token as their value. Only records with all three values non-empty are
 * returned; an unreadable file is logged and gives an empty list.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using log4net;

    public class SteamShortcutsDeserializer
    {
        private const string AppNameTag = "AppName";

        private const string ExePathTag = "exe";

        private const char NUL = '\0';

        private const char SOH = '\u0001';

        private const string StartDirectoryTag = "StartDir";

        private const char STX = '\u0002';

        private readonly ILog logger;

        public SteamShortcutsDeserializer(ILog logger)
        {
            this.logger = logger;
        }

        public List<SteamShortcut> Deserialize(string filepath)
        {
            string serializedShortcuts;
            try
            {
                // FileMode.Open without an access argument requests read and write access, so a
                // file that cannot be opened for writing fails here and gives an empty list.
                using (var stream = new FileStream(filepath, FileMode.Open))
                {
                    using (TextReader reader = new StreamReader(stream))
                    {
                        serializedShortcuts = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error deserializing Steam Shortcuts: {0}\r\nPath: {1}", exception.Message, filepath);
                }

                serializedShortcuts = string.Empty;
            }

            var shortcuts = new List<SteamShortcut>();
            // Text before the first STX counts as a record too; empty pieces from adjacent STX
            // characters are dropped.
            var splittedShortcuts = serializedShortcuts.Split(new[] { STX }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var serializedShortcut in splittedShortcuts)
            {
                // Empty tokens are dropped, so an empty value leaves the tag to take the next
                // token, such as the following tag name, as its value.
                var splittedValues = serializedShortcut.Split(new[] { NUL, SOH }, StringSplitOptions.RemoveEmptyEntries);
                var index = 0;
                var lastIndex = splittedValues.Length - 1;
                var shortcut = new SteamShortcut();

                while (index <= lastIndex)
                {
                    string tag = splittedValues[index];
                    // Tags match case-insensitively.
                    if (tag.Equals(AppNameTag, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The value is consumed here and the increment at the loop end steps past
                        // it, so it is never read as a tag; a tag in last position sets nothing.
                        if (++index <= lastIndex)
                        {
                            shortcut.Name = splittedValues[index].Replace("\"", string.Empty);
                        }
                    }
                    else if (tag.Equals(ExePathTag, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (++index <= lastIndex)
                        {
                            shortcut.ExePath = splittedValues[index].Replace("\"", string.Empty);
                        }
                    }
                    else if (tag.Equals(StartDirectoryTag, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (++index <= lastIndex)
                        {
                            shortcut.StartDirectory = splittedValues[index].Replace("\"", string.Empty);
                        }
                    }

                    index++;
                }

                if (!string.IsNullOrEmpty(shortcut.Name) && !string.IsNullOrEmpty(shortcut.ExePath) && !string.IsNullOrEmpty(shortcut.StartDirectory))
                {
                    shortcuts.Add(shortcut);
                }
            }

            return shortcuts;
        }
    }
}

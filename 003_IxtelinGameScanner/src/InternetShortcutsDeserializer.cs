/*
 * Reads a text file line by line and collects the text after the URL= and IconFile= prefixes into
 * an InternetShortcut. A read failure is logged when a logger is present and gives null, and so
 * does a file in which neither prefix appears.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.IO;

    using log4net;

    public class InternetShortcutsDeserializer
    {
        private const string IconFileTag = "IconFile=";

        private const string UrlTag = "URL=";

        private readonly ILog logger;

        public InternetShortcutsDeserializer(ILog logger)
        {
            this.logger = logger;
        }

        public InternetShortcut Deserialize(string filepath)
        {
            var result = new InternetShortcut();
            // Set once any tagged line is seen, so a readable file with neither tag still yields
            // null.
            bool valid = false;
            try
            {
                using (var stream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    using (TextReader reader = new StreamReader(stream))
                    {
                        string line = reader.ReadLine();
                        while (line != null)
                        {
                            // The prefix match is case-sensitive, so a line starting "url=" is
                            // ignored; a later URL= line overwrites an earlier one.
                            if (line.StartsWith(UrlTag))
                            {
                                // Replace removes every occurrence of the tag, not only the
                                // prefix: "URL=a?URL=b" becomes "a?b".
                                result.Url = line.Replace(UrlTag, string.Empty);
                                valid = true;
                            }
                            else if (line.StartsWith(IconFileTag))
                            {
                                result.IconFile = line.Replace(IconFileTag, string.Empty);
                                valid = true;
                            }

                            line = reader.ReadLine();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (this.logger != null)
                {
                    this.logger.ErrorFormat("Error deserializing Internet Shortcuts: {0}\r\nPath: {1}", exception.Message, filepath);
                }

                result = null;
            }

            if (!valid)
            {
                result = null;
            }

            return result;
        }
    }
}

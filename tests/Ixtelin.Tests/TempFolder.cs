/*
 * Creates a uniquely named, empty folder under the system temp directory and returns its path.
 */
using System.IO;

namespace Ixtelin.Tests
{
    static class TempFolder
    {
        public static string Create()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

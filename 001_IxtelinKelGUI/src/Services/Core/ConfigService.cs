/*
 * Each public method runs one file operation inside Task.Run and hands back the task for the
 * caller to await. The app config lives at a fixed path. The account files live under a folder
 * named by ConstantResource.CurrentUserAccount, which has to be set before the user methods are
 * called, because Path.Combine throws on a null part. Read deserializes as the type asked for,
 * while Write serializes by the value's runtime type.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ixtelin.Kel.Model.Core;

namespace Ixtelin.Kel.Services.Core
{
    /// <summary>
    /// Reads and writes the app config and the current account's files as XML, off the calling thread.
    /// </summary>
    public static class ConfigService
    {
        public static Task<AppConfig> ReadAppConfigAsync()
        {
            // Unlike the user config, a missing file gets no defaults here: the open fails and the
            // returned task faults.
            return Task.Run(() => Read<AppConfig>(ConstantResource.AppConfigFilePath));
        }

        public static Task SaveAppConfigAsync(AppConfig appConfig)
        {
            return Task.Run(() => Write(ConstantResource.AppConfigFilePath, appConfig));
        }

        /// <summary>
        /// An account without a saved config gets the defaults.
        /// </summary>
        public static Task<UserConfig> ReadUserConfigAsync()
        {
            return Task.Run(() =>
            {
                string path = UserFilePath("UserConfig.xml");
                return File.Exists(path) ? Read<UserConfig>(path) : new UserConfig();
            });
        }

        public static Task SaveUserConfigAsync(object userConfig)
        {
            return Task.Run(() => Write(UserFilePath("UserConfig.xml"), userConfig));
        }

        public static Task SaveUserProfileAsync(object userProfile)
        {
            return Task.Run(() => Write(UserFilePath("UserProfile.xml"), userProfile));
        }

        private static string UserFilePath(string fileName)
        {
            return Path.Combine(ConstantResource.UserDataDirectory, "Users", ConstantResource.CurrentUserAccount, fileName);
        }

        private static T Read<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        private static void Write(string path, object value)
        {
            // Makes the account folder on its first save; for a folder that already exists it does
            // nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create truncates an existing file, so each save replaces the whole file.
            using (var stream = File.Create(path))
            {
                // The runtime type is used because the user methods take object, so a UserConfig
                // passed as object still serializes as UserConfig.
                new XmlSerializer(value.GetType()).Serialize(stream, value);
            }
        }
    }
}

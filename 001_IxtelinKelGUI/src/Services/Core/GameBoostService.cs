using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Ixtelin.Kel.Services.Core
{
    /// <summary>
    /// A boost stops services for a game and lists them in ConfigDirectory\temp.ini, one name a
    /// line; restoring starts them again and removes the list. Windows forgets a boost when its
    /// session ends, and so does the program (App.OnSessionEnding deletes the list).
    /// </summary>
    public class GameBoostService : IGameBoostService
    {
        public event EventHandler<ProgressChangedEventArgs> BoostProgressChanged;

        public static string BoostStateFilePath
        {
            get { return Path.Combine(ConstantResource.ConfigDirectory, "temp.ini"); }
        }

        public bool CheckIsBoosted()
        {
            return File.Exists(BoostStateFilePath);
        }

        /// <summary>
        /// Starts each listed service, reporting the share done after each; a service that
        /// cannot be started is left as it is.
        /// </summary>
        public Task RestoreAsync()
        {
            return Task.Run(() =>
            {
                string[] services = File.ReadAllLines(BoostStateFilePath)
                    .Select(line => line.Trim())
                    .Where(line => line.Length > 0 && !line.StartsWith(";") && !line.StartsWith("["))
                    .ToArray();
                for (int i = 0; i < services.Length; i++)
                {
                    try
                    {
                        using (var controller = new ServiceController(services[i]))
                        {
                            if (controller.Status == ServiceControllerStatus.Stopped)
                            {
                                controller.Start();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    BoostProgressChanged?.Invoke(this, new ProgressChangedEventArgs((i + 1) * 100 / services.Length, services[i]));
                }
                File.Delete(BoostStateFilePath);
            });
        }
    }
}

/*
 * Drives a SteamCmd console process to get Steam app info, and keeps a per-app JSON cache of it on
 * disk. Initialize copies the Steam client's appinfo.vdf next to SteamCmd, deletes old SteamCmd
 * logs and starts the process with redirected streams. GetAppInfoData then writes app_info_print
 * commands to the process input, while OnOutputDataReceived appends every output line to a shared
 * buffer. Close quits the process and splits that buffer at the Steam> prompt into chunks; only
 * after that can GetAppInfo find an app's chunk, convert it to JSON, deserialize it and save it as
 * a .appinfo file, which later calls read first. CacheAllAppInfos runs this whole sequence for the
 * uncached app ids it extracts from the copied appinfo.vdf, and a file watcher on Steam's
 * appinfo.vdf runs it again when that file changes. Instance fields hold the process, buffer,
 * chunk list and flags, guarded by locks on the buffer, the process and its input stream, and
 * processCacheLock.
 */
namespace Ixtelin.GameScanner
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Ixtelin.Emily.Common;
    using Microsoft.Win32;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;

    public class SteamCmdProcessor : ISteamCmdProcessor
    {
        private const string AppCacheFolder = "appcache";
        private const string AppInfoFile = "appinfo.vdf";
        /// <summary>
        /// GetAppInfoData compares the last position of this text in the download log tail with
        /// that of RequestString to tell whether an update is still running.
        /// </summary>
        private const string FinishedRequestString = "UpdatesJob: finished OK";
        /// <summary>
        /// VerifySteamCmdIsConnected waits for this line when the process was started with a login,
        /// and for SteamCmdInitializedString otherwise or after a restart without login.
        /// </summary>
        private const string LicenseReceivedString = "Waiting for license info...OK";
        private const string LocalAppCacheFolder = "gmsappcache";
        /// <summary>
        /// Only this many bytes from the end of the download log are read and compared, so a long
        /// log still costs a fixed-size read per poll.
        /// </summary>
        private const int MaxReadBuffer = 1024;
        /// <summary>
        /// Poll count for the download and connection waits; with WaitPerRetry at 1000 ms, each
        /// wait lasts about 15 seconds at most.
        /// </summary>
        private const int MaxWait = 15;
        private const string RequestString = "UpdatesJob: requesting";
        private const string SteamAppInfoDownloadLogFile = "appinfo_log.txt";
        private const string SteamCmdFile = "steamcmd.exe";
        private const string SteamCmdFolder = "SteamCmd";
        private const string SteamCmdInitializedString = "Loading Steam API...OK";
        /// <summary>
        /// Close splits the collected output at this prompt, so each chunk holds the text SteamCmd
        /// printed between two prompts, such as the reply to one app_info_print.
        /// </summary>
        private const string SteamCommandDelimiter = "Steam>";
        /// <summary>
        /// Read by DetectSteamPath, which tries the InstallPath value under the machine key first
        /// and then SteamPath under the user key.
        /// </summary>
        protected const string SteamCurrentUserRegistryKey = @"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam\";
        protected const string SteamLocalMachineRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam\";
        private const string SteamLogsFolder = "logs";
        /// <summary>
        /// Milliseconds added to Close's exit timeout for each command sent. For example, 200
        /// requests after a connection check give 5000 + 200 × 75 = 20000 ms.
        /// </summary>
        private const Int32 TimePerAppRequest = 75;
        /// <summary>
        /// Sleep in milliseconds between polls in every wait loop of this class.
        /// </summary>
        private const int WaitPerRetry = 1000;

        /// <summary>
        /// The base directory for getting to the exe and other files.
        /// </summary>
        private static string BaseDirectory { get; set; }

        /// <summary>
        /// String.Split needs the prompt as a string array so that it splits on the whole text
        /// rather than on single characters.
        /// </summary>
        private static readonly string[] SteamCommandDelimiters = new[] { SteamCommandDelimiter };

        /// <summary>
        /// Only stores the collaborators; no process exists until Initialize, so until then
        /// GetAppInfoData does nothing.
        /// </summary>
        public SteamCmdProcessor(ISteamDataToJsonConvertSerializer steamDataConverter, IJsonSerializer jsonSerializer, Emily.Common.ILogger logger)
        {
            this.steamDataConverter = steamDataConverter;
            this.jsonSerializer = jsonSerializer;
            this.logger = logger;
        }

        /// <summary>
        /// Runs once per type, so every instance resolves SteamCmd, its logs and the caches under
        /// the application's base directory.
        /// </summary>
        static SteamCmdProcessor()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            BaseDirectory = directory;
        }

        /// <summary>
        /// Builds cache files for the app ids in the local appinfo.vdf copy that have none yet. One
        /// SteamCmd session without login is used: a first pass queues commands, Close collects
        /// their output, and a second pass parses that output into cache files.
        /// </summary>
        public void CacheAllAppInfos()
        {
            // The check and the set happen under one lock, so a second concurrent call returns at
            // once instead of starting another SteamCmd session.
            lock (this.processCacheLock)
            {
                if (this.isProcessingCache)
                {
                    return;
                }

                // Called before the flag is set, because Initialize sleeps while isProcessingCache
                // is true and would otherwise wait forever. The lock is re-entrant, so Initialize
                // can take processCacheLock again on this thread.
                this.Initialize(false);

                this.isProcessingCache = true;
            }
            
            // Reads the copy that Initialize just refreshed through CopyAppInfo, not Steam's own
            // file.
            var file = Path.Combine(BaseDirectory, SteamCmdFolder, AppCacheFolder, AppInfoFile);
            var steamIds = this.ExtractAllAppIds(file);

            var missingSteamIds = new List<int>();
            foreach (var steamId in steamIds)
            {
                // An existing .appinfo file is enough to skip an id; its contents are not checked
                // here.
                var isCached = this.IsAppInfoCacheAvailable(steamId.ToString());
                if (!isCached)
                {
                    missingSteamIds.Add(steamId);

                    // With the chunk list emptied by Initialize, this normally finds no output and
                    // returns null. The first such miss also runs VerifySteamCmdIsConnected, so
                    // commands are written only after that connection check returns.
                    var cached = this.GetAppInfo(steamId.ToString());
                    if (cached == null)
                    {
                        // Sends app_info_print without waiting on the download log; the reply
                        // stays in the output buffer until Close.
                        this.GetAppInfoData(steamId.ToString(), false);
                    }                    
                }
            }

            // Quitting is what makes the buffered replies usable: Close splits them into the
            // chunks that the second pass reads.
            this.Close();

            // These lookups can now find their chunks, and GetAppInfoFromData writes a .appinfo
            // file for each reply that has a Common section.
            foreach (var steamId in missingSteamIds)
            {
                this.GetAppInfo(steamId.ToString());
            }

            // Lets the next call, and any Initialize waiting in its poll loop, go ahead.
            lock (this.processCacheLock)
            {
                this.isProcessingCache = false;
            }
        }

        /// <summary>
        /// Ends the session and turns the collected output into the chunk list that GetAppInfo
        /// reads. Initialize also calls it, to stop a previous process.
        /// </summary>
        public void Close()
        {
            // Without a process the chunk list is only reset, so GetAppInfo cannot match output
            // from an earlier session.
            if (this.steamCmdProcess == null)
            {
                this.outputDataCollection = new List<string>();
                return;
            }

            try
            {
                lock (this.steamCmdProcess)               
                {
                    this.steamCmdProcess.StandardInput.WriteLine("find a");
                    this.steamCmdProcess.StandardInput.WriteLine("quit");
                    this.steamCmdProcess.StandardInput.Flush();

                    // The base wait is 5000 ms after a connection check and 50 ms otherwise, and
                    // each command adds TimePerAppRequest. For example, 10 requests without a
                    // check give 50 + 10 × 75 = 800 ms.
                    var timeOut = checkedConnection ? 5000 : 50;
                    timeOut += appRequests * TimePerAppRequest;

                    // The handlers stay attached during this wait, so output printed while the
                    // queued commands and quit run still reaches the buffer.
                    var cleanExit = this.steamCmdProcess.WaitForExit(timeOut);

                    this.steamCmdProcess.OutputDataReceived -= this.OnOutputDataReceived;
                    this.steamCmdProcess.ErrorDataReceived -= this.OnErrorDataReceived;

                    if (!cleanExit)
                    {
                        this.logger.Debug("Waiting for SteamCmd to exit timed out");
                        // Kill is followed by a second wait of the same length; if that also times
                        // out, it is only logged and the process is still disposed.
                        this.steamCmdProcess.Kill();

                        cleanExit = this.steamCmdProcess.WaitForExit(timeOut);

                        if (!cleanExit)
                        {
                            this.logger.Debug("Waiting for SteamCmd to exit after Kill() timed out");
                        }
                    }

                    string output;
                    // outputData is null only before the first Initialize. The snapshot and the
                    // clear happen under the same lock that OnOutputDataReceived uses, so no line
                    // is split between this session and the next.
                    if (this.outputData != null)
                    {
                        lock (this.outputData)
                        {
                            output = this.outputData.ToString();
                            this.outputData.Clear();
                        }
                    }
                    else
                    {
                        output = String.Empty;
                    }

                    // Example: "Steam>AppID : 10 ...Steam>AppID : 20 ..." becomes the chunks
                    // "AppID : 10 ..." and "AppID : 20 ...". RemoveEmptyEntries drops the empty
                    // piece before the first prompt and any piece between two adjacent prompts.
                    this.outputDataCollection = output.Split(SteamCommandDelimiters, StringSplitOptions.RemoveEmptyEntries).ToList();

                    // Released and cleared before the log write, so an exception while writing
                    // output.log still leaves the processor closed.
                    this.steamCmdProcess.Dispose();
                    this.steamCmdProcess = null;

                    string outputFile;
                    try
                    {
                        // output.log is overwritten by each Close and holds the raw text of the
                        // last session.
                        outputFile = Path.Combine(BaseDirectory, SteamCmdFolder, "output.log");
                    }
                    catch (Exception)
                    {
                        outputFile = string.Empty;
                    }

                    if(!string.IsNullOrEmpty(outputFile))
                    {                        
                        // This local writer hides the logger field inside the block.
                        using(TextWriter logger = new StreamWriter(outputFile, false))
                        {
                            logger.Write(output);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the block is logged rather than thrown, so callers such as
                // Initialize and CacheAllAppInfos carry on.
                if (this.logger != null)
                {
                    this.logger.Error("Error closing SteamCmd: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Looks in three places in order: the per-id .appinfo file when useCache is true, then the
        /// chunk list from the last Close, and on a miss a one-time connection check. Returns null
        /// when nothing usable is found.
        /// </summary>
        public SteamAppInfo GetAppInfo(string steamId, bool useCache = true)
        {
            var appInfo = default(SteamAppInfo);

            string appInfoCacheFile;
            try
            {
                // For steamId "440" this is BaseDirectory\SteamCmd\gmsappcache\440.appinfo. If
                // Path.Combine throws, for example on invalid path characters, the cache is
                // neither read nor written in this call.
                appInfoCacheFile = Path.Combine(BaseDirectory, SteamCmdFolder, LocalAppCacheFolder, steamId + ".appinfo");
            }
            catch (Exception)
            {
                appInfoCacheFile = string.Empty;
            }

            if (!string.IsNullOrEmpty(appInfoCacheFile))
            {
                try
                {
                    if (File.Exists(appInfoCacheFile))
                    {
                        // With useCache false an existing file is ignored, and a successful parse
                        // below overwrites it.
                        if (useCache)
                        {
                            using (var stream = new FileStream(appInfoCacheFile, FileMode.Open))
                            using (var reader = new StreamReader(stream))
                            {
                                var data = reader.ReadToEnd();
                                // A null result from the deserializer falls through to the
                                // SteamCmd output, just as a missing file does.
                                appInfo = jsonSerializer.DeserializeString<SteamAppInfo>(data);

                                if(logger != null)
                                {
                                    this.logger.Debug("Got App Info data from cache file: {0}", appInfoCacheFile);
                                }
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    if(logger != null)
                    {
                        this.logger.Error("Failed to extract data from AppCache file ({0}): {1}", appInfoCacheFile, e.Message);
                    }

                    // A cache file that cannot be read or parsed is treated as absent.
                    appInfo = null;
                }
            }

            if (appInfo == null)
            {
                try
                {
                    if (this.logger != null)
                    {
                        this.logger.Debug("Running Steamcmd to get App Info for {0}", steamId);
                    }

                    // Picks the output chunk for this id by the line SteamCmd prints first. The id
                    // must not go on with more digits, so "AppID : 10" does not match "AppID : 100".
                    var output = this.outputDataCollection.FirstOrDefault(s => Regex.IsMatch(s, string.Format(@"^AppID : {0}(?!\d)", Regex.Escape(steamId))));

                    if (this.logger != null)
                    {
                        this.logger.Debug("Parsing App Info for {0}", steamId);
                    }

                    // output is null when no chunk starts with this id, and GetAppInfoFromData
                    // then returns null.
                    appInfo = this.GetAppInfoFromData(output, steamId, appInfoCacheFile);
                }
                catch (Exception e)
                {
                    if (logger != null)
                    {
                        this.logger.Error("Failed to extract data from Steamcmd for App ({0}): {1}", steamId, e.Message);
                    }

                    appInfo = null;
                }               
            }

            // Runs at most once per Initialize, because VerifySteamCmdIsConnected sets
            // checkedConnection and only Initialize clears it. It can block for up to MaxWait
            // seconds twice, and this call still returns null.
            if (appInfo == null && !this.checkedConnection)
            {
                this.VerifySteamCmdIsConnected();
            }

            return appInfo;
        }

        /// <summary>
        /// Writes app_info_print for one id to the process input. With waitForDownload, it compares
        /// the tail of SteamCmd's app info download log before and after the command, waits while
        /// an update appears to be running, and then sends the command a second time.
        /// </summary>
        public void GetAppInfoData(string steamId, bool waitForDownload)
        {
            if(this.steamCmdProcess == null)
            {
                return;
            }

            // A line break would make the id span several input lines, so SteamCmd would read part
            // of it as a separate command; such ids are dropped. A null id passes this check and
            // is written as an empty argument.
            if (steamId != null && steamId.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                return;
            }

            try
            {
                // Serializes writers on the process input, so commands from different threads are
                // not interleaved.
                lock (this.steamCmdProcess.StandardInput)
                {
                    string logFile = string.Empty;
                    var lastLog = string.Empty;

                    // The tail taken before the command is the baseline for seeing whether
                    // SteamCmd touched the log; if reading fails, the baseline is left empty.
                    if (waitForDownload)
                    {
                        try
                        {
                            logFile = Path.Combine(BaseDirectory, SteamCmdFolder, SteamLogsFolder, SteamAppInfoDownloadLogFile);

                            if (File.Exists(logFile))
                            {
                                using(var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using(var reader = new StreamReader(stream))
                                {
                                    // Example: for a 3000-byte log, the stream moves to byte 1976
                                    // and the last 1024 bytes are read. The reader has not
                                    // buffered anything yet, so the seek takes effect.
                                    if(stream.Length <= MaxReadBuffer)
                                    {
                                        lastLog = reader.ReadToEnd();
                                    }
                                    else
                                    {
                                        stream.Seek(stream.Length - MaxReadBuffer, SeekOrigin.Begin);
                                        lastLog = reader.ReadToEnd();
                                    }
                                }
                            }
                        }
                        catch(Exception)
                        {
                            lastLog = string.Empty;
                        }
                    }

                    // Counted once per call; Close adds TimePerAppRequest for each count.
                    this.appRequests++;

                    var command = string.Format("app_info_print {0}", steamId); 

                    this.steamCmdProcess.StandardInput.WriteLine(command);
                    this.steamCmdProcess.StandardInput.Flush();

                    // logFile is empty unless waitForDownload is set, so File.Exists is false and
                    // no polling happens. When waiting, polling starts only if the log exists once
                    // the command has been written.
                    if (waitForDownload && File.Exists(logFile))
                    {
                        // SteamCmd is given time to act on the command before its log is compared.
                        Thread.Sleep(WaitPerRetry);
                        // At most MaxWait reads, one second apart after the first sleep; if the
                        // loop runs out, the command is not repeated.
                        for(var i = 0; i < MaxWait; i++)
                        {
                            string currentLog;

                            using(var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using(var reader = new StreamReader(stream))
                            {
                                if(stream.Length <= MaxReadBuffer)
                                {
                                    currentLog = reader.ReadToEnd();
                                }
                                else
                                {
                                    stream.Seek(stream.Length - MaxReadBuffer, SeekOrigin.Begin);
                                    currentLog = reader.ReadToEnd();
                                }
                            }

                            // An unchanged tail, compared ignoring case, is taken to mean SteamCmd
                            // did nothing with the log, so the wait stops without resending.
                            if(currentLog.Equals(lastLog, StringComparison.CurrentCultureIgnoreCase))
                            {
                                break;
                            }

                            // LastIndexOf returns -1 when the text is absent. Example: a request
                            // at 900 and a finish at 950 give 900 > 950, which is false, so the
                            // command is resent; a request at 990 and a finish at 950 keep the
                            // wait going. When neither text is present, -1 > -1 is false and the
                            // command is resent.
                            if (currentLog.LastIndexOf(RequestString, StringComparison.CurrentCultureIgnoreCase) > currentLog.LastIndexOf(FinishedRequestString, StringComparison.CurrentCultureIgnoreCase))
                            {
                                Thread.Sleep(WaitPerRetry);
                            }
                            else
                            {
                                // The repeat is written under the same lock and is not counted in
                                // appRequests.
                                this.steamCmdProcess.StandardInput.WriteLine(command);
                                this.steamCmdProcess.StandardInput.Flush();

                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (this.logger != null)
                {
                    this.logger.Error("Error sending command to SteamCmd: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Starts a fresh SteamCmd session, with +login anonymous when logIn is true. On any
        /// failure, including a missing executable, steamCmdProcess stays null, so GetAppInfoData
        /// does nothing and Close only resets the chunk list.
        /// </summary>
        public void Initialize(bool logIn = true)
        {
            try
            {
                // Reset before the Close below, so the old session is closed with only the base
                // exit timeout.
                this.appRequests = 0;

                var timedWait = true;
                // Polls every WaitPerRetry ms while a CacheAllAppInfos run holds
                // isProcessingCache. The flag is read under processCacheLock, but the lock is
                // released before sleeping so that the run can clear the flag.
                while (timedWait)
                {
                    bool isProcessing;

                    lock (this.processCacheLock)
                    {
                        isProcessing = this.isProcessingCache;
                    }

                    if (isProcessing)
                    {
                        Thread.Sleep(WaitPerRetry);
                    }
                    else
                    {
                        timedWait = false;
                    }
                }

                // A process from an earlier run is quit first, so its handlers stop writing into
                // the buffers.
                this.Close();

                // With fresh buffers, GetAppInfo finds no chunks until the next Close, and the new
                // process's output goes into an empty builder.
                this.outputDataCollection = new List<string>();
                this.outputData = new StringBuilder();

                // Chooses which line VerifySteamCmdIsConnected waits for.
                this.requireLogIn = logIn;

                // Refreshes the local appinfo.vdf copy that CacheAllAppInfos scans, and sets
                // steamPath, which WatchAppInfoSource needs.
                this.CopyAppInfo();
                // This also deletes appinfo_log.txt, so GetAppInfoData does not poll until
                // SteamCmd writes that log again. An IO error here is caught below and leaves
                // steamCmdProcess null.
                this.ClearSteamCmdLogs();

                // Lets the next null result from GetAppInfo run one connection check for this
                // session.
                this.checkedConnection = false;

                var file = Path.Combine(BaseDirectory, SteamCmdFolder, SteamCmdFile);
                if (File.Exists(file))
                {
                    this.steamCmdProcess = new Process();
                    this.steamCmdProcess.StartInfo.UseShellExecute = false;
                    this.steamCmdProcess.StartInfo.RedirectStandardOutput = true;
                    this.steamCmdProcess.StartInfo.RedirectStandardInput = true;
                    this.steamCmdProcess.StartInfo.RedirectStandardError = true;
                    this.steamCmdProcess.StartInfo.ErrorDialog = false;
                    this.steamCmdProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    this.steamCmdProcess.StartInfo.CreateNoWindow = true;
                    this.steamCmdProcess.StartInfo.FileName = Path.Combine(BaseDirectory, SteamCmdFolder, SteamCmdFile);
                    // Without arguments, SteamCmd starts without a login.
                    if (logIn)
                    {
                        this.steamCmdProcess.StartInfo.Arguments = "+login anonymous";
                    }

                    // The handlers are attached before Start, and the asynchronous reads begin
                    // right after it, so the startup lines that VerifySteamCmdIsConnected looks
                    // for reach the buffer.
                    this.steamCmdProcess.OutputDataReceived += this.OnOutputDataReceived;
                    this.steamCmdProcess.ErrorDataReceived += this.OnErrorDataReceived;

                    this.steamCmdProcess.Start();
                    this.steamCmdProcess.BeginOutputReadLine();
                    this.steamCmdProcess.BeginErrorReadLine();
                }
                else
                {
                    this.steamCmdProcess = null;
                    this.logger.Warn("SteamCmd does not exist: {0}", file);
                }
            }
            catch (Exception e)
            {
                this.steamCmdProcess = null;
                if (this.logger != null)
                {
                    this.logger.Error("Error initializing SteamCmd: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Starts watching Steam's appinfo.vdf and returns whether that file exists; once a watcher
        /// exists, later calls return true without checking. steamPath is set only through
        /// CopyAppInfo, so before Initialize it is null and Path.Combine throws.
        /// </summary>
        public bool WatchAppInfoSource()
        {
            if (this.appInfoWatcher != null)
            {
                return true;
            }

            var appInfoSource = Path.Combine(this.steamPath, AppCacheFolder, AppInfoFile);
            bool isSourceAvailable;
            if (File.Exists(appInfoSource))
            {
                var directory = Path.Combine(this.steamPath, AppCacheFolder);

                // Only Changed events for that one file name in that folder are handled, and the
                // watcher runs OnAppInfoSourceModified on a thread-pool thread.
                this.appInfoWatcher = new FileSystemWatcher(directory);
                this.appInfoWatcher.Filter = AppInfoFile;
                this.appInfoWatcher.Changed += this.OnAppInfoSourceModified;
                this.appInfoWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                this.appInfoWatcher.IncludeSubdirectories = false;
                this.appInfoWatcher.EnableRaisingEvents = true;

                isSourceAvailable = true;
            }
            else
            {
                isSourceAvailable = false;
            }

            return isSourceAvailable;
        }

        /// <summary>
        /// Removes only the *.txt files directly inside SteamCmd\logs. A missing folder is skipped,
        /// and a file that cannot be deleted throws to the caller.
        /// </summary>
        private void ClearSteamCmdLogs()
        {
            var logFolder = Path.Combine(BaseDirectory, SteamCmdFolder, SteamLogsFolder);
            if(Directory.Exists(logFolder))
            {
                foreach(var log in Directory.EnumerateFiles(logFolder, "*.txt"))
                {
                    File.Delete(log);
                }
            }
        }

        /// <summary>
        /// Copies Steam's appinfo.vdf to BaseDirectory\SteamCmd\appcache when the copy is missing
        /// or older. Errors are logged and swallowed, and any existing copy stays in place.
        /// </summary>
        private void CopyAppInfo()
        {
            try
            {
                this.DetectSteamPath();

                if (string.IsNullOrEmpty(this.steamPath))
                {
                    return;
                }

                var preferredCacheFile = Path.Combine(this.steamPath, AppCacheFolder, AppInfoFile);
                if (File.Exists(preferredCacheFile))
                {
                    var targetCacheFile = Path.Combine(BaseDirectory, SteamCmdFolder, AppCacheFolder, AppInfoFile);
                    var targetCacheFolder = Path.Combine(BaseDirectory, SteamCmdFolder, AppCacheFolder);
                    if (!Directory.Exists(targetCacheFolder))
                    {
                        if (this.logger != null)
                        {
                            this.logger.Debug("Creating folder for AppCache: {0}", targetCacheFolder);
                        }

                        Directory.CreateDirectory(targetCacheFolder);
                    }

                    // Compares UTC write times: a copy written at 10:00 is replaced by a source
                    // written at 10:05, while equal times leave it alone.
                    if (!File.Exists(targetCacheFile) || (File.Exists(targetCacheFile) && File.GetLastWriteTimeUtc(targetCacheFile) < File.GetLastWriteTimeUtc(preferredCacheFile)))
                    {
                        File.Copy(preferredCacheFile, targetCacheFile, true);
                        if (this.logger != null)
                        {
                            this.logger.Debug("Copied AppCache from ({0}) to ({1})", preferredCacheFile, targetCacheFile);
                        }
                    }
                }
                else if (this.logger != null)
                {
                    this.logger.Debug("AppCache file does not exist: {0}", preferredCacheFile);
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    this.logger.Error("Error copying cache file: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Looks up the Steam install folder in the registry, and leaves steamPath null when
        /// neither value is set.
        /// </summary>
        private void DetectSteamPath()
        {
            // Registry.GetValue returns null when the key is missing and the given empty default
            // when only the value is missing; both cases fall through to the next lookup.
            var preferredSteamPath = (string)Registry.GetValue(SteamLocalMachineRegistryKey, "InstallPath", string.Empty);
            if (string.IsNullOrEmpty(preferredSteamPath))
            {
                preferredSteamPath = (string) Registry.GetValue(SteamCurrentUserRegistryKey, "SteamPath", string.Empty);
            }

            // Reset first, so a failed lookup does not keep a path from an earlier call.
            this.steamPath = null;
            if (!string.IsNullOrEmpty(preferredSteamPath))
            {
                this.steamPath = preferredSteamPath;
            }
        }

        /// <summary>
        /// Scans the raw bytes of the appinfo.vdf copy with a small matcher that has two modes. The
        /// first mode looks for the full type sequence, reads the next 4 bytes as text and switches
        /// modes only when they equal "game", ignoring case. The second mode looks for the full
        /// autoInit sequence, takes the next 4 bytes as the id and then returns to the first mode.
        /// A missing file gives an empty list.
        /// </summary>
        private List<Int32> ExtractAllAppIds(string appInfoVdf)
        {
            if (string.IsNullOrEmpty(appInfoVdf) || !File.Exists(appInfoVdf))
            {
                return new List<int>();
            }

            var autoInit = new byte[] { 0x67, 0x61, 0x6D, 0x65, 0x69, 0x64, 0x00 };
            var autoInitSize = 7;
            var type = new byte[] { 0x74, 0x79, 0x70, 0x65, 0x00 };
            var typeSize = 5;

            var appIds = new HashSet<int>();
            // state counts how many bytes of the sequence being sought have matched so far, and it
            // is reset whenever a byte differs.
            var state = 0;
            var isGame = false;

            try
            {
                using (var file = new FileStream(appInfoVdf, FileMode.Open))
                using (var reader = new BinaryReader(file))
                {
                    // The whole file is read into memory at once.
                    var bytes = reader.ReadBytes((int)file.Length);
                    // b only moves forward: by one for each compared byte, and by 4 more after
                    // each full match.
                    for (var b = 0; b < bytes.Length; )
                    {
                        if (!isGame)
                        {
                            if (bytes[b] == type[state])
                            {
                                state++;
                                b++;
                                if (state == typeSize)
                                {
                                    // Example: after the 5 marker bytes, b points at the value, so
                                    // bytes b to b+3 are decoded and then skipped.
                                    var currentType = Encoding.UTF8.GetString(bytes, b, 4);
                                    state = 0;
                                    b += 4;
                                    isGame = currentType.Equals("game", StringComparison.CurrentCultureIgnoreCase);
                                }
                            }
                            else
                            {
                                state = 0;
                                b++;
                            }
                        }
                        else
                        {
                            if (bytes[b] == autoInit[state])
                            {
                                state++;
                                b++;
                                if (state == autoInitSize)
                                {
                                    // BitConverter reads the 4 bytes in the machine's byte order,
                                    // which is little-endian on x86 and x64. The HashSet keeps
                                    // each id once, even when it appears several times.
                                    var appId = new byte[] { bytes[b], bytes[b + 1], bytes[b + 2], bytes[b + 3] };
                                    var converted = BitConverter.ToInt32(appId, 0);
                                    appIds.Add(converted);

                                    state = 0;
                                    b += 4;
                                    isGame = false;
                                }
                            }
                            else
                            {
                                state = 0;
                                b++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (this.logger != null)
                {
                    this.logger.Error("Error extracting AppIds: {0}", e.Message);
                }

                // Any exception, including an index past the end of the array when a match falls
                // in the last bytes, discards every id found so far.
                appIds = new HashSet<int>();
            }

            return appIds.ToList();
        }

        /// <summary>
        /// Cuts the app's data out of one output chunk, converts it to JSON and deserializes it.
        /// When the result has a Common section, that JSON is written to the cache file that
        /// GetAppInfo reads first. Exceptions from the converter or the deserializer reach
        /// GetAppInfo's catch.
        /// </summary>
        private SteamAppInfo GetAppInfoFromData(string output, string steamId, string appInfoCacheFile)
        {
            SteamAppInfo appInfo = null;
            if (!string.IsNullOrEmpty(output))
            {
                // Example: if the quoted id "440", with its quotes, first appears at index 30 and
                // the last '}' is at 500, the substring covers indices 30 to 500, which is 471
                // characters.
                var appIdStartPos = output.IndexOf(string.Format("\"{0}\"", steamId));
                var appEndPos = output.LastIndexOf("}");
                if (appIdStartPos > -1 && appEndPos > appIdStartPos)
                {
                    var actualData = output.Substring(appIdStartPos, appEndPos - appIdStartPos + 1);
                    var converted = this.steamDataConverter.Convert(actualData);
                    appInfo = jsonSerializer.DeserializeString<SteamAppInfo>(converted);

                    if (logger != null)
                    {
                        logger.Debug("Deserialized App Info");
                    }

                    // Results without a Common section are returned but not cached, so later calls
                    // do not find them on disk.
                    if (appInfo != null && appInfo.Common != null && !string.IsNullOrEmpty(appInfoCacheFile))
                    {
                        try
                        {
                            var directoryName = Path.GetDirectoryName(appInfoCacheFile);
                            if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                            {
                                Directory.CreateDirectory(directoryName);
                            }
                            
                            using (TextWriter logger = new StreamWriter(appInfoCacheFile, false))
                            {
                                if(this.logger != null)
                                {
                                    this.logger.Debug("Deserialized App Info to cache file: {0}", appInfoCacheFile);
                                }

                                // The converted JSON is stored rather than the raw SteamCmd text,
                                // because GetAppInfo deserializes the file directly. logger here
                                // is the local writer, not the field.
                                logger.Write(converted);
                            }
                        }
                        catch (Exception e)
                        {
                            if (this.logger != null)
                            {
                                this.logger.Error("Failed to save App Info cache file ({0}): {1}", appInfoCacheFile, e.Message);
                            }
                        }
                    }
                }
                else
                {
                    if(this.logger != null)
                    {
                        this.logger.Debug("Steamcmd did not return usable data");   
                    }
                }
            }

            return appInfo;
        }

        /// <summary>
        /// Uses the same path rule as GetAppInfo and only checks whether the file exists; a path
        /// that cannot be built counts as not cached.
        /// </summary>
        private bool IsAppInfoCacheAvailable(string steamId)
        {
            var isAvailable = false;

            string appInfoCacheFile;
            try
            {
                appInfoCacheFile = Path.Combine(BaseDirectory, SteamCmdFolder, LocalAppCacheFolder, steamId + ".appinfo");
            }
            catch (Exception e)
            {
                this.logger.Error(e.Message, e);

                appInfoCacheFile = string.Empty;
            }

            if (!string.IsNullOrEmpty(appInfoCacheFile))
            {
                isAvailable = File.Exists(appInfoCacheFile);
            }

            return isAvailable;
        }

        /// <summary>
        /// Runs on the watcher's thread. CacheAllAppInfos goes through Initialize, which closes any
        /// SteamCmd session still open on this instance and copies the file once more. An event
        /// that arrives during a run returns at once from the isProcessingCache check.
        /// </summary>
        private void OnAppInfoSourceModified(object sender, FileSystemEventArgs e)
        {
            this.CopyAppInfo();
            this.CacheAllAppInfos();
        }

        /// <summary>
        /// Each standard-error line is logged; the null Data sent when the stream ends is logged as
        /// empty text.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs args)
        {
            if (this.logger != null)
            {
                this.logger.Error("Error in SteamCmd process: {0}", args.Data ?? string.Empty);
            }
        }

        /// <summary>
        /// Runs on the process's asynchronous reader thread and takes the same lock as Close and
        /// VerifySteamCmdIsConnected. Empty lines and the final null are skipped, as is everything
        /// before the first Initialize creates outputData.
        /// </summary>
        private void OnOutputDataReceived(object sender, DataReceivedEventArgs args)
        {
            if(!string.IsNullOrEmpty(args.Data) && this.outputData != null)
            {
                lock(this.outputData)
                {
                    this.outputData.AppendLine(args.Data);
                }
            }
        }

        /// <summary>
        /// Waits up to MaxWait seconds for the license line (with login) or the API line (without).
        /// On timeout it stops the process and starts a new one without login, waiting again for
        /// the API line. The output buffer is cleared before the restart, so the second wait sees
        /// only the new process's text.
        /// </summary>
        private void VerifySteamCmdIsConnected()
        {
            // Set first, so a check that fails or throws is not repeated until the next
            // Initialize.
            this.checkedConnection = true;

            var isConnected = false;
            if (this.steamCmdProcess != null)
            {
                // The break inside the lock leaves the for loop, not just the lock.
                for (var i = 0; i < MaxWait; i++)
                {
                    if (this.outputData != null)
                    {
                        lock (this.outputData)
                        {
                            var output = this.outputData.ToString();

                            if (output.Contains(this.requireLogIn ? LicenseReceivedString : SteamCmdInitializedString))
                            {
                                isConnected = true;
                                break;
                            }
                        }
                    }

                    Thread.Sleep(WaitPerRetry);
                }
            }

            string file;

            // Skipped when the first wait succeeded or when there is no process; in the second
            // case nothing is restarted.
            if (!isConnected && this.steamCmdProcess != null)
            {
                this.logger.Debug("Timed out connecting to SteamCmd, running without logging in");

                try
                {
                    this.steamCmdProcess.StandardInput.WriteLine("quit");
                    this.steamCmdProcess.StandardInput.Flush();

                    // Waits 5000 ms for a normal exit, then calls Kill and waits 5000 ms more.
                    var cleanExit = this.steamCmdProcess.WaitForExit(5000);

                    this.steamCmdProcess.OutputDataReceived -= this.OnOutputDataReceived;
                    this.steamCmdProcess.ErrorDataReceived -= this.OnErrorDataReceived;

                    if (!cleanExit)
                    {
                        this.logger.Debug("Waiting for SteamCmd to exit timed out");
                        this.steamCmdProcess.Kill();

                        cleanExit = this.steamCmdProcess.WaitForExit(5000);

                        if (!cleanExit)
                        {
                            this.logger.Debug("Waiting for SteamCmd to exit after Kill() timed out");
                        }
                    }

                    this.steamCmdProcess.OutputDataReceived -= this.OnOutputDataReceived;
                    this.steamCmdProcess.ErrorDataReceived -= this.OnErrorDataReceived;
                    // The disposed process stays referenced until the new Process below replaces
                    // it, or until a missing executable sets the field to null.
                    this.steamCmdProcess.Dispose();
                }
                catch (Exception e)
                {
                    this.logger.Error(e, "Exiting SteamCmd threw an exception: {0}", e.Message);
                }

                // The old process's output is dropped, so the wait below sees only the new one's.
                if (this.outputData != null)
                {
                    lock (this.outputData)
                    {
                        this.outputData.Clear();
                    }
                }

                try
                {
                    file = Path.Combine(BaseDirectory, SteamCmdFolder, SteamCmdFile);
                    if (File.Exists(file))
                    {
                        this.steamCmdProcess = new Process();
                        this.steamCmdProcess.StartInfo.UseShellExecute = false;
                        this.steamCmdProcess.StartInfo.RedirectStandardOutput = true;
                        this.steamCmdProcess.StartInfo.RedirectStandardInput = true;
                        this.steamCmdProcess.StartInfo.RedirectStandardError = true;
                        this.steamCmdProcess.StartInfo.ErrorDialog = false;
                        this.steamCmdProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        this.steamCmdProcess.StartInfo.CreateNoWindow = true;
                        this.steamCmdProcess.StartInfo.FileName = Path.Combine(BaseDirectory, SteamCmdFolder, SteamCmdFile);

                        this.steamCmdProcess.OutputDataReceived += this.OnOutputDataReceived;
                        this.steamCmdProcess.ErrorDataReceived += this.OnErrorDataReceived;

                        this.steamCmdProcess.Start();
                        this.steamCmdProcess.BeginOutputReadLine();
                        this.steamCmdProcess.BeginErrorReadLine();

                        // The outcome of this second wait is not recorded: the method returns
                        // either when the API line appears or after MaxWait polls.
                        for (var i = 0; i < MaxWait; i++)
                        {
                            if (this.outputData != null)
                            {
                                lock (this.outputData)
                                {
                                    if (this.outputData.ToString().Contains(SteamCmdInitializedString))
                                    {
                                        break;
                                    }
                                }
                            }

                            Thread.Sleep(WaitPerRetry);
                        }
                    }
                    else
                    {
                        this.steamCmdProcess = null;
                        this.logger.Warn("SteamCmd does not exist: {0}", file);
                    }
                }
                catch (Exception e)
                {
                    this.steamCmdProcess = null;
                    this.logger.Error(e, "Starting SteamCmd without login threw an exception: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// A value that determines whether the connection to SteamCmd has already been checked.
        /// </summary>
        private bool checkedConnection;

        /// <summary>
        /// The number of app requests sent to the process. Used to estimate exit time.
        /// </summary>
        private int appRequests;

        /// <summary>
        /// Output of the SteamCmd process. Gets read and cleared when the process is closed.
        /// </summary>
        private StringBuilder outputData;

        /// <summary>
        /// FileSystemWatcher that reacts to changes of the Steam appinfo.vdf.
        /// </summary>
        private FileSystemWatcher appInfoWatcher;

        /// <summary>
        /// Buffer and read later. Solves issue where calls to get App Info follow too closely.
        /// </summary>
        private List<string> outputDataCollection;

        /// <summary>
        /// A value that determines whether the last initialization will require the system to log in, or if it can run offline.
        /// </summary>
        private bool requireLogIn;

        /// <summary>
        /// The SteamCmd process. Used to interact with SteamCmd.
        /// </summary>
        private Process steamCmdProcess;

        /// <summary>
        /// The local path that Steam is installed to.
        /// </summary>
        private string steamPath;

        /// <summary>
        /// Logger utility used to log messages.
        /// </summary>
        private readonly Emily.Common.ILogger logger;

        /// <summary>
        /// Json serializer utility for converting between strings and objects.
        /// </summary>
        private readonly IJsonSerializer jsonSerializer;

        /// <summary>
        /// Converter utility that translated vdf to json.
        /// </summary>
        private readonly ISteamDataToJsonConvertSerializer steamDataConverter;

        /// <summary>
        /// A lock used to control whether the cache is being processed.
        /// </summary>
        private object processCacheLock = new object();

        /// <summary>
        /// A flag used to say that the cache is currently being processed.
        /// </summary>
        private bool isProcessingCache;
    }
}

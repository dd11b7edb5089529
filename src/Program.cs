#pragma warning disable IDE0079
#pragma warning disable CA1035, CA1310, CA1416, CA1859, CS1591, IDE0060, IDE0063


using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;


namespace EmoCheckUpdater
{
    internal static class Program
    {
        /// <summary>
        /// The mutex name comes from the entry assembly's GuidAttribute. The Global\ prefix makes
        /// it one name for the whole machine, shared across all sessions.
        /// </summary>
        static readonly string MUTEX_NAME = String.Concat(@"Global\MTX", Assembly.GetEntryAssembly().GetCustomAttribute<GuidAttribute>().Value);
        const string APP_NAME = "EmoCheckUpdater";
        const string UPDATE_INFO_FILENAME = "updateinfo.json";
        const string EMOCHECK_FILENAME = "emocheck.exe";
        const string LOG_FILENAME = "emocheckupdater.log";
        /// <summary>
        /// Setting the EMOCHECK_API_URL environment variable replaces the default releases
        /// endpoint. Its response must still deserialize into Latest.
        /// </summary>
        static readonly string EMOCHECK_API_URL = Environment.GetEnvironmentVariable("EMOCHECK_API_URL") ?? "https://api.github.com/repos/JPCERTCC/EmoCheck/releases/latest";
        const string USERAGENT_NAME = "Mozilla/5.0 (Windows NT 10.0)";
        /// <summary>
        /// At Idle priority, EmoCheck gets CPU time only when no other work wants it.
        /// </summary>
        const ProcessPriorityClass EMOCHECK_PROCESS_PRIORITY = ProcessPriorityClass.Idle;


        [STAThread]
        public static int Main(string[] args)
        {
            Mutex mutex;
            // If the named mutex already exists, another instance is running. This one logs and
            // returns -1 before reading or writing any file.
            if (Mutex.TryOpenExisting(MUTEX_NAME, out mutex))
            {
                Log("EmoCheckUpdater is already running.");
                mutex.Dispose();
                return -1;
            }

            using Mutex mutex_ = (mutex = new Mutex(true, MUTEX_NAME));
            using Cleanup cleanup = new Cleanup(() => { mutex.ReleaseMutex(); });

            // The suffix selects the release asset. AMD64 becomes x64, so an asset URL ending in
            // "x64.exe" is chosen. Any other value, including an unset variable, leaves it empty
            // and stops the run.
            String? ARCH = String.Empty;
            switch (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"))
            {
            case "x86":
                ARCH = "x86";
            break;
            case "AMD64":
                ARCH = "x64";
            break;
            }

            if (ARCH.Length == 0)
            {
                Log("Unsupported processor architecture.");
                return -1;
            }

            try
            {
                Log($"EmoCheckUpdater has started.");

                // On the first run, a default UpdateInfo with an empty tag is written, so the file
                // exists before it is read. An empty tag differs from any real release tag, which
                // forces a download.
                UpdateInfo? UPDATE_INFO = new UpdateInfo();
                if (!File.Exists(UPDATE_INFO_FILENAME))
                {
                    File.WriteAllText(UPDATE_INFO_FILENAME, JsonSerializer.Serialize(UPDATE_INFO));
                }

                // A file holding the JSON literal null deserializes to null and aborts here.
                // Malformed JSON throws and is handled by the catch below.
                UPDATE_INFO = JsonSerializer.Deserialize<UpdateInfo?>(File.ReadAllText(UPDATE_INFO_FILENAME));
                if (UPDATE_INFO == null)
                {
                    Log($"'{UPDATE_INFO_FILENAME}' is invalid data structure.");
                    return -1;
                }

                Latest? LATEST = null;

                using (HttpClient httpclient = new HttpClient())
                {
                    httpclient.DefaultRequestHeaders.Add("User-Agent", USERAGENT_NAME);
                    // Result blocks until the request finishes. Network or HTTP errors surface as
                    // exceptions and are logged by the catch.
                    LATEST = httpclient.GetFromJsonAsync<Latest>(EMOCHECK_API_URL).Result;

                    if (LATEST == null)
                    {
                        Log($"Failed to get EmoCheck update information.");
                        return -1;
                    }

                    // Any difference from the recorded tag triggers a download, not only a newer
                    // release.
                    if (LATEST.tag_name != UPDATE_INFO.CurrentTagName)
                    {
                        if (LATEST.assets == null || LATEST.assets.Length == 0)
                        {
                            Log($"Failed to get the tag information of EmoCheck.");
                            return -1;
                        }

                        // The first asset whose URL ends with the architecture plus ".exe" is
                        // used. With ARCH "x86", a URL ending in "x86.exe" matches.
                        String? EMOCHECK_URL = LATEST.assets.Where((asset) => { return asset.browser_download_url.EndsWith(ARCH + ".exe"); })?.FirstOrDefault()?.browser_download_url;

                        if (String.IsNullOrEmpty(EMOCHECK_URL))
                        {
                            Log($"Failed to get EmoCheck download URL.");
                            return -1;
                        }
                        Byte[]? EMOCHECK_BINARY = httpclient.GetByteArrayAsync(EMOCHECK_URL).Result;

                        if (EMOCHECK_BINARY == null)
                        {
                            Log($"Failed to download the latest version of EmoCheck.");
                            return -1;
                        }

                        // FileMode.Create overwrites an existing emocheck.exe.
                        using (FileStream fs = new FileStream(EMOCHECK_FILENAME, FileMode.Create, FileAccess.Write))
                        {
                            fs.Write(EMOCHECK_BINARY, 0, EMOCHECK_BINARY.Length);
                        }

                        Log($"Downloaded the latest version of EmoCheck. ({EMOCHECK_URL})");

                        // The tag is saved only after the binary is written. If the download
                        // fails, the old tag stays and the update is retried on the next run.
                        UPDATE_INFO.CurrentTagName = LATEST.tag_name;
                        File.WriteAllText(UPDATE_INFO_FILENAME, JsonSerializer.Serialize(UPDATE_INFO));
                    }
                }

                // EmoCheck starts from the current directory even when no update happened, so it
                // relies on an earlier download. The window is hidden when any argument equals
                // /QUIET in any letter case.
                ProcessStartInfo? info = new ProcessStartInfo()
                {
                    UseShellExecute = false,
                    FileName = Path.Combine(Environment.CurrentDirectory, EMOCHECK_FILENAME),
                    CreateNoWindow = args.Select((s) => { return s.ToUpper(); }).Contains("/QUIET"),
                };
                // Every argument, /QUIET included, is passed to EmoCheck unchanged.
                Array.ForEach(args, info.ArgumentList.Add);

                using (Process? p = Process.Start(info))
                {
                    if (p == null)
                    {
                        Log("Failed to start EmoCheck.");
                        return -1;
                    }
                    // LATEST cannot be null here, because the null case returned earlier.
                    Log($"EmoCheck has started. ({LATEST.tag_name})");
                    // Priority is lowered only after the process has started, so EmoCheck runs
                    // briefly at normal priority.
                    p.PriorityClass = EMOCHECK_PROCESS_PRIORITY;
                    p.WaitForExit();
                    Log($"EmoCheck has completed.");
                }
            }
            catch (Exception ex)
            {
                // CR LF pairs in the message are replaced with visible symbols so each log entry
                // stays on one line.
                Log($"An unexpected error has occurred. ({ex.Message.Replace("\r\n", "␍␊")})");
                return -1;
            }
            Log($"EmoCheckUpdater has completed.");
            return 0;
        }


        /// <summary>
        /// Each call appends a timestamped line with the process id to the log in the current
        /// directory. Any failure is swallowed, so logging never stops the updater.
        /// </summary>
        static void Log(String msg)
        {
            try
            { 
                using (Process process = Process.GetCurrentProcess())
                {
                    File.AppendAllText(LOG_FILENAME, $"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} ({process.Id}) {msg}\n");
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Dispose runs the given action, which lets a using declaration schedule the mutex
        /// release.
        /// </summary>
        internal sealed class Cleanup : IDisposable
        {
            private readonly Action _cleanupAction;
            public Cleanup(Action cleanUpAction)
            {
                _cleanupAction = cleanUpAction;
            }
            public void Dispose()
            {
                _cleanupAction();
            }
        }


        /// <summary>
        /// The property names match the JSON keys of the release response, so deserialization fills
        /// them directly.
        /// </summary>
        internal sealed class Latest
        {
            public String tag_name { get; set; } = String.Empty;

            public Asset[] assets { get; set; } = Array.Empty<Asset>();

            public sealed class Asset
            {
                public String updated_at { get; set; } = String.Empty;
                public String browser_download_url { get; set; } = String.Empty;
            }

        }


        /// <summary>
        /// This is the state kept in updateinfo.json: the tag of the last release downloaded.
        /// </summary>
        internal sealed class UpdateInfo
        {
            public String CurrentTagName { get; set; } = String.Empty;
        }

    }
}

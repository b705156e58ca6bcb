/*
 * Supplies one namespace's services: device info, network, ad and location managers built on first
 * read, a database opened once by GetDbSafeAsync, request templates with identifying headers, and
 * log routing to the Diagnostic event. The persistent flags live in local app settings under keys
 * built from NameSpace, and each manager takes NameSpace when it is built, so NameSpace must be
 * set before use. A Fatal log entry sets IsFatal, and the next database open then deletes the
 * namespace's data folder contents before mapping tables. GetTableSafe and Dispose use the db
 * field, so a GetDbSafeAsync call must have succeeded first.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Windows.Storage;
using DraleRel.utils;
using Windows.ApplicationModel;
using System.Linq.Expressions;
using System.IO;
using System.Collections.Generic;
using DraleRel.adplay;
using System.Globalization;
using System.Reflection;
using Windows.UI.Xaml;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    class StandardEnvironment : IEnvironment, ILogConsumer
    {
        public StandardEnvironment()
        {
            // The logger is given this instance, which is the ILogConsumer whose Log method builds
            // Diagnostic events.
            log = GetLogger<StandardEnvironment>();

            // Re-raises the application's Resuming as this object's own event, passing a new
            // EventArgs in place of the application's argument.
            Application.Current.Resuming += (sender, e) =>
            {
                Resuming?.Invoke(sender, new EventArgs());
            };

            Application.Current.Suspending += (sender, e) =>
            {
                Suspending?.Invoke(sender, e);
            };

            var versionAttribute = GetType().GetTypeInfo().Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
            SDKVersion = versionAttribute != null ? versionAttribute.Version : "1.0.0.0";
        }

        // application lifecycle
        public event EventHandler<SuspendingEventArgs> Suspending;
        public event EventHandler<EventArgs> Resuming;

        // diagnostic output
        public event EventHandler<DiagnosticLogEventImpl> Diagnostic;

        public bool IsFirstStart
        {
            get
            {
                // A missing key counts as a first start, so with NameSpace "x" the key
                // "zenteza_x+installed" reads true until the setter stores "0".
                if (!ApplicationData.Current.LocalSettings.Values.ContainsKey("zenteza_" + NameSpace + "+installed"))
                    return true;

                return (string)ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+installed"] == "1";
            }

            set
            {
                ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+installed"] = (value?"1":"0");
            }
        }

        // Diagnostic and log managment
        private IDiagnosticLog log;

        // Network related services
        private NetworkManager networkManager;

        // Ad related services
        private AdManager adManager;

        // db service
        private DbInstance db;

        // currently running environment data
        public IAdViewPlay AdPlayer { get {
                // Unlike the other service properties, this builds a new container on every read.
                return new AdViewContainer(NameSpace);
            } }

        private IDeviceInfo deviceInfo;
        public IDeviceInfo DeviceInfo
        {
            get
            {
                // Built on the first read and reused after that.
                if (deviceInfo == null)
                {
                    deviceInfo = new DeviceInfo();
                }

                return deviceInfo;
            }
        }

        private IDeviceId deviceId;
        public IDeviceId DeviceId
        {
            get
            {
                if (deviceId == null)
                {
                    deviceId = new DeviceId();
                }

                return deviceId;
            }
        }

        // network manager and service access
        public NetworkManager NetworkManager {
            get
            {
                if (networkManager == null)
                {
                    networkManager = new NetworkManager(NameSpace);
                    // Concurrency is set only when the manager is first built, so a caller's later
                    // change stays in effect.
                    networkManager.Concurrency = 5;
                }

                return networkManager;
            }
        }

        // ad manager
        public AdManager AdManager
        {
            get
            {
                if (adManager == null)
                {
                    // EndPoint is read only here, so changing EndPoint after the first read
                    // doesn't affect the existing AdManager.
                    adManager = new AdManager(NameSpace, EndPoint);
                }

                return adManager;
            }
        }

        private object thisLock = new object();
        /// <summary>
        /// Stays null until the first open attempt and is reset to null when an attempt fails;
        /// thisLock guards only its check and assignment.
        /// </summary>
        private TaskCompletionSource<bool> dbReady;
        /// <summary>
        /// Opens the database once; concurrent callers after the first wait on dbReady and get the
        /// same instance. If setup throws, the callers waiting on dbReady get the error, and the
        /// next call tries again.
        /// </summary>
        public async Task<DbInstance> GetDbSafeAsync()
        {
            bool mustinit = false;

            // prevents the 2nd thread pass here faster
            lock(thisLock)
            {
                // Only the caller that finds dbReady null runs the setup; every other caller takes
                // the await branch.
                if (dbReady == null)
                {
                    dbReady = new TaskCompletionSource<bool>();
                    mustinit = true;
                }
            }

            if (!mustinit)
            {
                // If the first caller's setup fails, this await rethrows that caller's exception.
                await dbReady.Task;
                return db;
            }

            try
            {
                var dataFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(NameSpace, CreationCollisionOption.OpenIfExists);

                if (IsFatal)
                {
                    log.Warn("There was fatal error on prev run, going to make full cleanup");

                    try
                    {
                        // Deletes every item in the namespace folder so the database below starts
                        // from empty files.
                        var li = await dataFolder.GetItemsAsync();

                        foreach(var l in li)
                            await l.DeleteAsync();

                        try
                        {
                            var lexFolder = (StorageFolder)await dataFolder.GetItemAsync("Lex.db");
                            await (await lexFolder.GetItemAsync(NameSpace)).DeleteAsync();
                        }
                        catch (FileNotFoundException) { }
                    }
                    catch (Exception e)
                    {
                        log.Error("Full cleanup fail", e);
                    }

                    // Cleared even when the cleanup failed, so the cleanup is attempted once per
                    // fatal flag.
                    IsFatal = false;
                }

                db = new DbInstance(NameSpace, dataFolder);

                db.Map<AdBundle>()
                    .Automap(i => i.Id)
                    .WithIndex("State", i => i.Status)
                    .WithIndex("BestBefore", i => i.BestBefore)
                    ;

                db.Map<AdSession>()
                    .Automap(i => i.Id)
                    ;

                // "StateWhen" is a composite index on State then When.
                db.Map<NetworkRequest>()
                    .Automap(i => i.Id)
                    .WithIndex("StateWhen", i => i.State, i => i.When)
                    .WithIndex("BestBefore", i => i.BestBefore)
                    .WithIndex("cid1", i => i.Group)
                    ;

                // Runs after every Map call, so all three entity types are registered before the
                // files are opened.
                db.Initialize();

                // Waiters are released only after Initialize, so the db they read is ready to use.
                dbReady.SetResult(true);
                return db;
            }
            catch (Exception ex)
            {
                // Waiting callers get the error, and a later call opens the db again.
                var failed = dbReady;
                // The reset comes before SetException, so a caller that arrives after the failure
                // starts a new attempt instead of awaiting the failed one.
                lock (thisLock)
                {
                    dbReady = null;
                }
                failed.SetException(ex);
                throw;
            }
        }

        // Network request related stuff 
        public NetworkRequest NetworkRequest
        {
            get
            {
                // Each read returns a new request with the SDK's identifying headers.
                NetworkRequest rv = new NetworkRequest();

                rv.Headers.Add("User-Agent", SDKUserAgent);
                rv.Headers.Add("X-ZENTEZA-LANGUAGE", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
                rv.Headers.Add("X-ZENTEZA-TIMEZONE", utils.MiscUtils.GetCurrentCLDRTimeZone());

                // sPackageName is static, so it is worked out once per process from the
                // application class's full type name, with a placeholder if that lookup throws.
                if (sPackageName == null)
                {
                    try
                    {
                        sPackageName = Application.Current.GetType().FullName;
                    }
                    catch (Exception)
                    {
                        sPackageName = "invalid package name";
                    }
                }

                rv.Headers.Add("X-ZENTEZA-BUNDLE-ID", WebUtility.UrlEncode(sPackageName));
                
                return rv;
            }
        }

        private static string sPackageName;

        private string SDKUserAgent
        {
            get
            {
                string sOs = "Windows 10";

                return
                    "ZentezaWindows/" + SDKVersion + " (" + sOs +
                    (!string.IsNullOrEmpty(PluginName) ? "; " + PluginName : "")
                    + ")";
            }
        }

        public NetworkRequest SetPlatformUserAgent(NetworkRequest original)
        {
            // Removes any existing value so only the combined device-plus-SDK User-Agent remains;
            // the passed request itself is changed and returned.
            if (original.Headers.ContainsKey("User-Agent"))
                original.Headers.Remove("User-Agent");

            original.Headers.Add("User-Agent", string.Format("{0} {1}", DeviceInfo.UserAgent, SDKUserAgent));

            return original;
        }

        /// <summary>
        /// The empty initializer is always replaced by the constructor.
        /// </summary>
        public string SDKVersion { get; } = "";

        // configs
        public string PluginName { get; set; } = "native";
        public string EndPoint { get; set; } = "http://api.adserver.example/api/v3";

        // Setup / server configs
        public ISharedConfig Config { get; set; } = new SharedConfig();

        // Consider this field is dirty and must be refreshed ASAP
        public bool IsFatal
        {
            get
            {
                // A missing key means no fatal error has been recorded for this namespace.
                if (!ApplicationData.Current.LocalSettings.Values.ContainsKey("zenteza_" + NameSpace + "+fatal"))
                    return false;

                return (string)ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+fatal"] == "1";
            }

            set
            {
                ApplicationData.Current.LocalSettings.Values["zenteza_" + NameSpace + "+fatal"] = (value ? "1" : "0");
            }
        }

        // error handling parameters
        public TimeSpan DelayForSoftError { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Only defaults are set here; this class doesn't read these delay or retry values itself.
        /// </summary>
        public TimeSpan DelayForHardError { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan DelayForBackoff { get; set; } = TimeSpan.FromSeconds(3);
        public int RetryAttemptsNormal { get; set; } = 3;
        public int RetryAttemptCritical { get; set; } = 9;
        public int RetryAttemptsImportant { get; set; } = 100;

        // location manager
        public TimeSpan LocationUpdateDelay { get; set; } = TimeSpan.FromMinutes(15);

        public IDiagnosticLog GetLogger<T>()
        {
            return new Logger<T>(this);
        }

        /// <summary>
        /// Expects values[0] to be a format string, optional format arguments, and optionally an
        /// Exception last. For example ("x {0}", 5, ex) gives ev 1 after the exception is taken
        /// off, len 1, and the message "x 5", while ("msg", ex) leaves the message unformatted. A
        /// Fatal entry sets IsFatal even when no handler is attached.
        /// </summary>
        public void Log(Type t, LogLevel level, params object[] values)
        {
            if (level == LogLevel.Fatal)
            {
                IsFatal = true;
            }

            if (Diagnostic != null)
            {
                try {
                    // An empty values array or a non-string first value throws here, and the catch
                    // reports it as a Warn event.
                    string message = (string)values[0];
                    Exception ex = null;

                    // do format based on values + exception at the end
                    if (values.Length > 1)
                    {
                        int sv = 1;
                        int ev = values.Length - 1;
                        
                        if (values[ev] is Exception)
                        {
                            ex = (Exception)values[ev];
                            ev--;
                        }

                        int len = ev - sv + 1;

                        if (len > 0)
                        {
                            object[] param = new object[len];
                            int p = 0;
                            for (int i = sv; i <= ev; i++)
                            {
                                param[p] = values[i];
                                p++;
                            }

                            message = string.Format(message, param);
                        }
                    }

                    var vv = new DiagnosticLogEventImpl
                    {
                        Exception = ex,
                        Message = message,
                        Level = level,
                        Type = t
                    };

                    // Checked again before raising, in case the handlers were removed after the
                    // outer check.
                    if (Diagnostic != null)
                    {
                        Diagnostic(this, vv);
                    }
                } catch(Exception e)
                {
                    var vv = new DiagnosticLogEventImpl
                    {
                        Exception = e,
                        Message = "Log Consumer error",
                        Level = LogLevel.Warn,
                        Type = typeof(StandardEnvironment)
                    };

                    if (Diagnostic != null)
                    {
                        Diagnostic(this, vv);
                    }
                }
            }
        }

        public string NameSpace
        {
            get; set;
        }

        public TypedDbTable<T> GetTableSafe<T>(bool rethrow = false) where T : DBEntity
        {
            // Depends on GetDbSafeAsync having assigned db.
            var table = db.Table<T>();

            try
            {
                table.CheckHeader();

                var info = table.GetInfo();

                // A stored data size smaller than the effective size is treated as corruption and
                // takes the same path as a failed header check.
                if(info.DataSize < info.EffectiveDataSize)
                {
                    throw new Exception("Corrupted file, datasize less than expected");
                }

                table.LoadAll();
                table.Compact();
            } catch (Exception f)
            {
                log.Error("Compact Error (db corrupted?)", f);

                if (rethrow)
                    throw;

                // Unless rethrow is set, the table is purged after the error is logged and is
                // still returned.
                table.Purge();
            }

            return table;
        }

        private ILocationManager locationManager;

        public ILocationManager LocationManager
        {
            get
            {
                if (locationManager == null)
                {
                    locationManager = new LocationManager(NameSpace);
                }

                return locationManager;
            }
        }

        public void Dispose()
        {
            // Called by InstanceManager.shutdownNameSpace after the entry is taken out of the map;
            // only the database is disposed.
            db.Dispose();
        }

        public int MaxEventsInReportAd { get; set; } = 1000;

        public bool IsMobileDevice
        {
            get
            {
                // Counts as mobile when the phone hardware-buttons type is present on this device.
                return ApiInformation.IsTypePresent("Windows.Phone.UI.Input.HardwareButtons");
            }
        }
    }
}

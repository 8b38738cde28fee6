/*
 * Serves list, count, item, update, delete, block, comment, inquiry and create requests, routing
 * each one by object type to a file-backed store, a direct database read through a fetch adapter,
 * or a cached database read. Reset loads the JSON configuration that sets which types are file
 * types, which are cached, how long a cached list rests before it may refresh, which adapter reads
 * each type, and which classes update, manipulate or write comments for it. Those writer classes
 * are built by reflection on every call. Database reads first pass the caller's filter through the
 * access grantor. Cached reads answer from a stored array at once and refresh it on a background
 * thread, coordinated through a shared dictionary of lock objects.
 */
using AlertViewerApi.Helpers;
using AlertViewerApi.Models;
using AlertViewerApi.Utilities;
using AlertViewerApi.Utilities.CommentWriters;
using AlertViewerApi.Utilities.DbAccessGrantors;
using AlertViewerApi.Utilities.ObjectManips;
using AlertViewerApi.Utilities.ObjectUpdaters;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;

namespace AlertViewerApi.Utilities
{
    /// <summary>
    /// Lazily created singleton. Every instance field is filled by Reset, which the private
    /// constructor calls, so the service can only be used once construction has finished.
    /// </summary>
    public class DbDataService : DataService
    {
        /// <summary>
        /// _ready is set only after instance is assigned. getInstance tests it outside the lock and
        /// again inside, so exactly one caller constructs the service and later callers skip
        /// locking.
        /// </summary>
        private static DbDataService instance = null;
        private static readonly object instanceLock = new object();
        private static bool _ready = false;

        /// <summary>
        /// cacheKeyLock guards only the adding of entries to cacheLocks. The objects it hands out
        /// serve all cache reads: "fast" and "fastlength" guard the cache dictionaries, and one
        /// "slow:" or "slowlength:" object per cache key serializes that key's first computation.
        /// Being static, cacheLocks outlives Reset.
        /// </summary>
        private static readonly object cacheKeyLock = new object();
        private static Dictionary<string, object> cacheLocks = new Dictionary<string, object>();

        /// <summary>
        /// Handles every type listed under file_types and extracts comments from objects in
        /// addCommentFiles.
        /// </summary>
        private FileTypeStore fileStore;

        private JToken config;
        /// <summary>
        /// dbfetch_config supplies file_types, cache_types, cache_keepalive_times, paths and
        /// access_config. The other three map a type name to an object holding a "class" type name
        /// and a "config" token for that class's constructor.
        /// </summary>
        private JToken dbfetch_config, objectupdater_config, objectmanip_config, commentwriter_config;

        private List<string> fileTypes;
        private List<string> cacheTypes;
        /// <summary>
        /// Seconds per type during which a cached list is not refreshed again. Types missing here
        /// refresh on every cache hit.
        /// </summary>
        private Dictionary<string, ulong> cacheKeepAliveTimes;
        /// <summary>
        /// cache maps a key from getCacheKey to the stored list. cache_times holds the Unix second
        /// each entry was stored, and is written only for types that have a keep-alive time.
        /// </summary>
        private Dictionary<string, object[]> cache;
        private Dictionary<string, ulong> cache_times;
        /// <summary>
        /// Keys whose background refresh is running, so a second hit on the same key does not start
        /// a duplicate database query.
        /// </summary>
        private HashSet<string> cache_calculate_now;
        private HashSet<string> length_cache_calculate_now;
        private Dictionary<string, int> length_cache;
        private AbstractDbAccessGrantor accessGrantor;

        /// <summary>
        /// One adapter per type named under "paths". A type missing here makes every database path
        /// throw a configuration exception.
        /// </summary>
        private Dictionary<string, DbFetchAdapter> fetchAdapters;

        /// <summary>
        /// Double-checked creation. The first call runs the constructor, and so Reset, under
        /// instanceLock, which means it must happen during a web request because Reset resolves
        /// paths through HttpContext.Current.
        /// </summary>
        public static DbDataService getInstance()
        {
            if (!_ready)
            {
                lock (instanceLock)
                {
                    if (!_ready)
                    {
                        instance = new DbDataService();
                        _ready = true;
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, with the fraction dropped by the cast, so 1.9
        /// elapsed seconds count as 1. Cache ages and keep-alive windows are compared in these
        /// units.
        /// </summary>
        private ulong UnixTimeNow()
        {
            var timeSpan = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));
            return (ulong)timeSpan.TotalSeconds;
        }

        /// <summary>
        /// Reloads all configuration and rebuilds adapters, grantor and file store, discarding
        /// every cached list and length. It needs a current HttpContext because every file path is
        /// resolved with Server.MapPath.
        /// </summary>
        public override void Reset()
        {
            // The base-path app setting is a folder under the application root. For example "data"
            // makes the main file "~/data/config.json".
            basePath = WebConfigurationManager.AppSettings["base-path"];

            string configPath = HttpContext.Current.Server.MapPath("~/" + basePath + "/config.json");
            config = JObject.Parse(System.IO.File.ReadAllText(configPath));
            string dbfetch_configPath = HttpContext.Current.Server.MapPath("~/" + basePath + "/config_dbfetch.json");
            dbfetch_config = JObject.Parse(System.IO.File.ReadAllText(dbfetch_configPath));
            string objectupdater_configPath = HttpContext.Current.Server.MapPath("~/" + basePath + "/config_objectupdater.json");
            objectupdater_config = JObject.Parse(System.IO.File.ReadAllText(objectupdater_configPath));
            string objectmanip_configPath = HttpContext.Current.Server.MapPath("~/" + basePath + "/config_objectmanip.json");
            objectmanip_config = JObject.Parse(System.IO.File.ReadAllText(objectmanip_configPath));
            string commentwriter_configPath = HttpContext.Current.Server.MapPath("~/" + basePath + "/config_commentwriter.json");
            commentwriter_config = JObject.Parse(System.IO.File.ReadAllText(commentwriter_configPath));

            // Each optional setting falls back to an empty collection. A type listed in neither
            // file_types nor cache_types is read straight from the database on every request.
            if (dbfetch_config["file_types"] != null)
            {
                fileTypes = ((JArray)dbfetch_config["file_types"]).ToObject<List<string>>();
            }
            else
            {
                fileTypes = new List<string>();
            }

            if (dbfetch_config["cache_types"] != null)
            {
                cacheTypes = ((JArray)dbfetch_config["cache_types"]).ToObject<List<string>>();
            }
            else
            {
                cacheTypes = new List<string>();
            }

            if (dbfetch_config["cache_keepalive_times"] != null)
            {
                cacheKeepAliveTimes = ((JObject)dbfetch_config["cache_keepalive_times"]).ToObject<Dictionary<string, ulong>>();
            }
            else
            {
                cacheKeepAliveTimes = new Dictionary<string, ulong>();
            }

            // New empty dictionaries drop all cached results and in-progress markers, while the
            // static lock objects in cacheLocks are kept.
            cache = new Dictionary<string, object[]>();
            cache_calculate_now = new HashSet<string>();
            length_cache_calculate_now = new HashSet<string>();
            length_cache = new Dictionary<string, int>();
            cache_times = new Dictionary<string, ulong>();

            fetchAdapters = new Dictionary<string, DbFetchAdapter>();
            // The flag is true only when the dbfetch-sqlserver-2008 app setting is exactly "true",
            // and it goes to every adapter built below.
            bool isSqlServer2008 = false;
            if (WebConfigurationManager.AppSettings["dbfetch-sqlserver-2008"] == "true")
            {
                isSqlServer2008 = true;
            }
            // Each path value is appended directly to basePath. With base path "data" and
            // "/alerts.json" the adapter file is "~/data/alerts.json", so the value carries its
            // own separator.
            if (dbfetch_config["paths"] != null)
            {
                Dictionary<string, string> paths = dbfetch_config["paths"].ToObject<Dictionary<string, string>>();
                foreach (string type in paths.Keys)
                {
                    string jsonPath = HttpContext.Current.Server.MapPath("~/" + basePath + paths[type]);
                    fetchAdapters[type] = new DbFetchAdapter(type, jsonPath, isSqlServer2008);
                }
            }

            // The access-grantor app setting names a type that Type.GetType resolves, and it is
            // built with the access_config token. Without the setting, DbDefaultAccessGrantor
            // receives the same token.
            if (WebConfigurationManager.AppSettings["access-grantor"] != null)
            {
                accessGrantor = (AbstractDbAccessGrantor)Activator.CreateInstance(Type.GetType(WebConfigurationManager.AppSettings["access-grantor"]), dbfetch_config.SelectToken("access_config"));
            }
            else
            {
                accessGrantor = new DbDefaultAccessGrantor(dbfetch_config.SelectToken("access_config"));
            }
            // Built last because it needs the grantor created just above.
            fileStore = new FileTypeStore(basePath, config, accessGrantor);

        }

        /// <summary>
        /// A null filter becomes an empty JSON object, so the grantor always receives a token. Text
        /// that is not valid JSON makes JToken.Parse throw.
        /// </summary>
        private JToken getBasicJFilter(string filter)
        {
            JToken f;
            if (filter != null)
            {
                f = JToken.Parse(filter);
            }
            else
            {
                f = new JObject();
            }
            return f;
        }

        /// <summary>
        /// Returns null for any type without a fetch adapter.
        /// </summary>
        public override JToken getCsvSpec(string type)
        {
            if (fetchAdapters.Keys.Contains(type))
            {
                return fetchAdapters[type].getCsvSpec();
            }
            return null;
        }

        /// <summary>
        /// An anonymous caller (null user) is never privileged. Otherwise the result is true when
        /// the roles contain "superuser" or "orgadmin". The flag goes to the adapters and also
        /// heads the cache keys.
        /// </summary>
        private bool hasSuperuserOrOrgadminAccess(UserReturnModel user)
        {
            if (user == null)
            {
                return false;
            }
            return (user.roles.Contains("superuser") || user.roles.Contains("orgadmin"));
        }

        /// <summary>
        /// Routes by type in a fixed order: file types first, then cached types, then direct
        /// database reads. File-store calls run under instanceLock, so they are serialized across
        /// all requests. Any exception is logged and rethrown with its original stack.
        /// </summary>
        public override object[] getList(UserReturnModel user, string type, string sort, string filter, int from, int to, bool csv = false)
        {
            bool isFileType;
            lock (instanceLock)
                isFileType = fileTypes.Contains(type);

            try
            {
                if (isFileType)
                {
                    lock (instanceLock)
                        return fileStore.getListFile(user, type, sort, filter, from, to);
                }
                else
                {
                    bool isCacheType;
                    lock (instanceLock)
                        isCacheType = cacheTypes.Contains(type);
                    if (isCacheType)
                    {
                        return getListCache(user, type, sort, filter, from, to);
                    }
                    else
                    {
                        // The csv flag reaches the adapter only on this uncached path. Cached
                        // lists are always computed with csv false.
                        object[] rlist = getListDb(user, type, sort, filter, from, to, csv);
                        GlobalLoggerNs.GlobalLogger.log($"SIZE = {rlist.Length} get list (file) (from-to) {type} {sort} {filter} {from} {to}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                        return rlist;
                    }
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Idempotent. Lock objects are only ever added, so one object stays for each distinct
        /// cache key seen.
        /// </summary>
        private void createCacheLock(string key)
        {
            lock (cacheKeyLock)
            {
                if (!cacheLocks.ContainsKey(key))
                {
                    cacheLocks.Add(key, new object());
                }
            }
        }

        /// <summary>
        /// Stale-while-revalidate list cache. On a miss the caller waits for the database and the
        /// result is stored. On a hit the stored array is returned at once and a background thread
        /// may replace it for later callers.
        /// </summary>
        private object[] getListCache(UserReturnModel user, string type, string sort, string filter, int from, int to)
        {
            string key = getCacheKey(user, type, sort, filter, from, to);

            // A single "fast" lock covers cache, cache_times and cache_calculate_now for all keys.
            // It is held only for dictionary access and never during a database call.
            string fastkey = "fast";
            string slowkey = "slow:" + key;
            createCacheLock(fastkey);
            createCacheLock(slowkey);

            bool fastcalc = false;
            ulong update_time = 0;
            bool keepAliveDataLogic = false;

            // Hit or miss, and the earliest refresh time, are decided under the fast lock. An
            // entry stored at second 1000 with a keep-alive of 60 gives update_time 1060. Without
            // a stored time, update_time stays 0 and a refresh is never held back.
            lock (cacheLocks[fastkey])
            {
                if (!cache.ContainsKey(key))
                {
                    fastcalc = true;
                }
                else
                {
                    GlobalLoggerNs.GlobalLogger.log("CACHE HIT: " + key, GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                }
                if (cacheKeepAliveTimes.ContainsKey(type))
                {
                    keepAliveDataLogic = true;
                    if (cache_times.ContainsKey(key))
                    {
                        update_time = cache_times[key] + cacheKeepAliveTimes[type];
                    }
                }
            }

            // Miss path. The per-key slow lock makes concurrent first requests for the same key
            // queue up, and the recheck lets those that waited reuse the stored list instead of
            // querying again.
            if (fastcalc)
            {
                lock (cacheLocks[slowkey])
                {
                    bool hasKey;
                    lock (cacheLocks[fastkey])
                    {
                        hasKey = cache.ContainsKey(key);
                    }

                    if (!hasKey)
                    {
                        // The query runs holding only the slow lock, so hits and other keys are
                        // not blocked while it runs.
                        object[] computedList = getListDb(user, type, sort, filter, from, to, false);

                        lock (cacheLocks[fastkey])
                        {
                            cache[key] = computedList;
                            if (keepAliveDataLogic)
                            {
                                cache_times[key] = UnixTimeNow();
                            }
                        }
                    }

                    lock (cacheLocks[fastkey])
                    {
                        return cache[key];
                    }
                }
            }
            else
            {
                // Hit path. A new Thread does not inherit HttpContext.Current, so the request's
                // context is captured here and assigned inside the thread for code reached from
                // getListDb.
                var ctx = HttpContext.Current;
                new Thread(() =>
                {
                    HttpContext.Current = ctx;
                    try
                    {
                        object[] delayedListTemp;
                        lock (cacheLocks[fastkey])
                        {
                            ulong current_time = UnixTimeNow();
                            // The refresh is dropped when another thread is already computing this
                            // key, or when the keep-alive window is still open. With update_time
                            // 1060, a hit at second 1030 is dropped and one at 1060 proceeds.
                            if (cache_calculate_now.Contains(key) || (keepAliveDataLogic && current_time < update_time))
                            {
                                GlobalLoggerNs.GlobalLogger.log("Drop request: " + key, GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                                if (keepAliveDataLogic && current_time < update_time)
                                {
                                    GlobalLoggerNs.GlobalLogger.log("Request is too frequent: " + key, GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                                }
                                else
                                {
                                    GlobalLoggerNs.GlobalLogger.log("Request is already in calculation: " + key, GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                                }
                                return;
                            }
                            // The key is marked in progress before the fast lock is released, so a
                            // concurrent hit sees the marker and drops its own refresh.
                            cache_calculate_now.Add(key);
                        }
                        delayedListTemp = getListDb(user, type, sort, filter, from, to, false);
                        lock (cacheLocks[fastkey])
                        {
                            cache[key] = delayedListTemp;
                            if (keepAliveDataLogic)
                            {
                                cache_times[key] = UnixTimeNow();
                            }
                            cache_calculate_now.Remove(key);
                        }
                    }
                    catch (Exception e)
                    {
                        GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                        lock (cacheLocks[fastkey])
                        {
                            cache_calculate_now.Remove(key);
                        }
                    }
                }).Start();
            }

            // On a hit this returns the array that was stored before the background refresh, not
            // the refreshed one.
            lock (cacheLocks[fastkey])
            {
                return cache[key];
            }
        }

        /// <summary>
        /// Direct database read. The filter is parsed, rewritten by the access grantor for this
        /// user, and handed to the type's adapter together with a range string, the privileged flag
        /// and any external configuration.
        /// </summary>
        private object[] getListDb(UserReturnModel user, string type, string sort, string filter, int from, int to, bool csv = false)
        {
            JToken f = getBasicJFilter(filter);
            f = accessGrantor.dbMakeFilter(type, f, user);
            // A null sort becomes empty, so the range string for rows 0 to 50 is "date;0:50" with
            // sort "date" and ";0:50" without one.
            sort = (sort == null) ? "" : sort;
            GlobalLoggerNs.GlobalLogger.log($"get list (from-to) {type} {sort} {f.ToString()} {from} {to}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            DbFetchAdapter fetchAdapter = fetchAdapters.ContainsKey(type) ? fetchAdapters[type] : null;
            if (fetchAdapter == null)
            {
                throw new Exception($"Configuration troubles: {type}, paths");
            }
            // When the adapter names an external configuration type, that type is fetched through
            // getList using the caller's raw filter and rows 0 to 10, and its first record
            // configures this read. An empty result throws.
            externalConfigData extConf = null;
            if (fetchAdapter.externalConfigObject() != null)
            {
                object[] extConfigObjs = getList(user, fetchAdapter.externalConfigObject(), "", filter, 0, 10, false);
                if (extConfigObjs.Length == 0)
                {
                    throw new Exception($"External configuration fail: {type}, {fetchAdapter.externalConfigObject()}");
                }
                extConf = JObject.FromObject(extConfigObjs[0]).ToObject<externalConfigData>();
            }

            return fetchAdapter.getList(f, sort + ";" + from + ":" + to, csv, hasSuperuserOrOrgadminAccess(user), extConf).ToArray();
        }

        /// <summary>
        /// Same routing and error handling as getList, but returns a count.
        /// </summary>
        public override int getListLength(UserReturnModel user, string type, string filter)
        {
            bool isFileType;
            lock (instanceLock)
                isFileType = fileTypes.Contains(type);
            try
            {
                if (isFileType)
                {
                    lock (instanceLock)
                        return fileStore.getListLengthFile(user, type, filter);
                }
                else
                {
                    bool isCacheType;
                    lock (instanceLock)
                        isCacheType = cacheTypes.Contains(type);
                    if (isCacheType)
                    {
                        return getListLengthCache(user, type, filter);
                    }
                    else
                    {
                        return getListLengthDb(user, type, filter);
                    }
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Same two-lock scheme as getListCache, using the "fastlength" and "slowlength:" lock
        /// keys. There is no keep-alive throttle here, so every hit starts a background recount
        /// unless one is already running for the key.
        /// </summary>
        private int getListLengthCache(UserReturnModel user, string type, string filter)
        {
            string key = getLengthCacheKey(user, type, filter);

            string fastkey = "fastlength";
            string slowkey = "slowlength:" + key;
            createCacheLock(fastkey);
            createCacheLock(slowkey);

            bool fastcalc = false;
            lock (cacheLocks[fastkey])
            {
                if (!length_cache.ContainsKey(key))
                {
                    fastcalc = true;
                }
                else
                {
                    GlobalLoggerNs.GlobalLogger.log("CACHE HIT: " + key, GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                }
            }

            if (fastcalc)
            {
                lock (cacheLocks[slowkey])
                {
                    bool haskey;
                    lock (cacheLocks[fastkey])
                    {
                        haskey = length_cache.ContainsKey(key);
                    }
                    if (!haskey)
                    {
                        int computedLength = getListLengthDb(user, type, filter);
                        lock (cacheLocks[fastkey])
                        {
                            length_cache[key] = computedLength;
                        }
                    }

                    lock (cacheLocks[fastkey])
                    {
                        return length_cache[key];
                    }
                }
            }
            else
            {
                // The request's HttpContext is copied into the refresh thread, as in getListCache.
                var ctx = HttpContext.Current;
                new Thread(() =>
                {
                    HttpContext.Current = ctx;

                    int delayedLengthTemp;
                    // The in-progress check sits outside the try, so a dropped request simply ends
                    // without touching the marker set.
                    lock (cacheLocks[fastkey])
                    {
                        if (length_cache_calculate_now.Contains(key))
                        {
                            GlobalLoggerNs.GlobalLogger.log("drop length request: " + key, GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                            return;
                        }
                        length_cache_calculate_now.Add(key);
                    }
                    try
                    {
                        delayedLengthTemp = getListLengthDb(user, type, filter);
                        lock (cacheLocks[fastkey])
                        {
                            length_cache[key] = delayedLengthTemp;
                            length_cache_calculate_now.Remove(key);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed recount is logged, the old count stays, and the marker is
                        // cleared so a later hit can retry.
                        GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
                        lock (cacheLocks[fastkey])
                        {
                            length_cache_calculate_now.Remove(key);
                        }
                    }
                }).Start();
            }

            lock (cacheLocks[fastkey])
            {
                return length_cache[key];
            }
        }

        /// <summary>
        /// Counts rows under the grantor-rewritten filter. External configuration is resolved
        /// exactly as in getListDb, and the adapter's count is cast to int.
        /// </summary>
        private int getListLengthDb(UserReturnModel user, string type, string filter)
        {
            JToken f = getBasicJFilter(filter);
            f = accessGrantor.dbMakeFilter(type, f, user);
            GlobalLoggerNs.GlobalLogger.log($"get list length {type} {filter} ", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            if (!fetchAdapters.ContainsKey(type))
            {
                throw new Exception($"Configuration troubles: {type}, paths");
            }
            DbFetchAdapter fetchAdapter = fetchAdapters[type];
            externalConfigData extConf = null;
            if (fetchAdapter.externalConfigObject() != null)
            {
                object[] extConfigObjs = getList(user, fetchAdapter.externalConfigObject(), "", filter, 0, 10, false);
                if (extConfigObjs.Length == 0)
                {
                    throw new Exception($"External configuration fail: {type}, {fetchAdapter.externalConfigObject()}");
                }
                extConf = JObject.FromObject(extConfigObjs[0]).ToObject<externalConfigData>();
            }

            return (int)fetchAdapter.getListLength(f, hasSuperuserOrOrgadminAccess(user), extConf);
        }

        /// <summary>
        /// Single items are never cached. File types come from the file store under instanceLock,
        /// and all other types go to getItemDb.
        /// </summary>
        public override JToken getItem(UserReturnModel user, string type, string id, string filter = null)
        {
            try
            {
                if (fileTypes.Contains(type))
                {
                    lock (instanceLock)
                        return fileStore.getItemFile(user, type, id);
                }
                else
                {
                    return getItemDb(user, type, id, filter);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// External configuration is resolved before the caller's filter is parsed and rewritten. A
        /// null result from the adapter throws DbAccessGrantorException, so a denied object and a
        /// missing one give the same error.
        /// </summary>
        private JToken getItemDb(UserReturnModel user, string type, string id, string filter = null)
        {
            GlobalLoggerNs.GlobalLogger.log($"get item {type} {id}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            DbFetchAdapter fetchAdapter = fetchAdapters.ContainsKey(type) ? fetchAdapters[type] : null;
            if (fetchAdapter == null)
            {
                throw new Exception($"Configuration troubles: {type}, paths");
            }
            externalConfigData extConf = null;
            if (fetchAdapter.externalConfigObject() != null)
            {
                object[] extConfigObjs = getList(user, fetchAdapter.externalConfigObject(), "", filter, 0, 10, false);
                if (extConfigObjs.Length == 0)
                {
                    throw new Exception($"External configuration fail: {type}, {fetchAdapter.externalConfigObject()}");
                }
                extConf = JObject.FromObject(extConfigObjs[0]).ToObject<externalConfigData>();
            }
            JToken f = getBasicJFilter(filter);
            f = accessGrantor.dbMakeFilter(type, f, user);
            JObject result = fetchAdapter.getItem(id, f, hasSuperuserOrOrgadminAccess(user), extConf);
            if (result == null)
            {
                throw new DbAccessGrantorException("Object requested but access is not granted or object does not exist");
            }
            return result;
        }

        /// <summary>
        /// File types are updated by the file store under instanceLock, and all others by the
        /// configured object updater.
        /// </summary>
        public override JToken updateItem(UserReturnModel user, string type, string id, JToken changes)
        {
            try
            {
                if (fileTypes.Contains(type))
                {
                    lock (instanceLock)
                        return fileStore.updateItemFile(user, type, id, changes);
                }
                else
                {
                    return updateItemDb(user, type, id, changes);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Requires an objectupdater_config entry for the type. A null user is allowed only when
        /// the commentwriter_config entry for the same type has "anonymous" set to true. A new
        /// updater is built by reflection from the entry's "class" and "config" on every call.
        /// </summary>
        private JToken updateItemDb(UserReturnModel user, string type, string id, JToken changes)
        {
            GlobalLoggerNs.GlobalLogger.log($"Update item {type} {id} {changes.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            if (objectupdater_config.SelectToken(type) != null)
            {
                if (user == null)
                {
                    if (commentwriter_config.SelectToken(type)?.SelectToken("anonymous") == null || (!commentwriter_config.SelectToken(type).SelectToken("anonymous").ToObject<bool>()))
                    {
                        throw new DbAccessGrantorException("Can't anonymously perform this operation: " + type);
                    }
                }

                string className = objectupdater_config.SelectToken(type).SelectToken("class").ToString();
                object[] args = { objectupdater_config.SelectToken(type).SelectToken("config") };
                var objectUpdater = (AbstractObjectUpdater)Activator.CreateInstance(Type.GetType(className), args);

                JToken prevObject = null;
                string filter = null;
                // When the updater asks for the previous object, it is read through getItem, so
                // access rules and the existence check apply before anything is written. An
                // anonymous caller whose changes carry anonymous_key gets a filter like
                // {"anonymous_key": "..."}.
                if (objectUpdater.needPrevObject)
                {
                    if (user == null && changes.SelectToken("anonymous_key") != null)
                    {
                        filter = new JObject(new JProperty("anonymous_key", changes.SelectToken("anonymous_key")?.ToString() ?? "")).ToString();
                    }
                    prevObject = getItem(user, type, id, filter);
                }

                JToken result = objectUpdater.updateItem(user, id, changes, prevObject);
                // needReload makes the result a fresh read using the same filter. Otherwise the
                // updater's own return value is passed back.
                if (objectUpdater.needReload)
                {
                    result = getItem(user, type, id, filter);
                }
                return result;
            }
            else
            {
                throw new Exception($"unsupported operation: {type}, updateItem");
            }
        }

        /// <summary>
        /// Bulk update by filter, routed like updateItem.
        /// </summary>
        public override JToken updateItems(UserReturnModel user, string type, string filter, JToken changes)
        {
            try
            {
                GlobalLoggerNs.GlobalLogger.log($"Update items {type} {filter} {changes.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                if (fileTypes.Contains(type))
                {
                    lock (instanceLock)
                        return fileStore.updateItemsFile(user, type, filter, changes);
                }
                else
                {
                    return updateItemsDb(user, type, filter, changes);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// The filter is rewritten by the access grantor before it reaches the updater's
        /// updateItems. The returned value is the changes token as given, not the updated objects.
        /// </summary>
        private JToken updateItemsDb(UserReturnModel user, string type, string filter, JToken changes)
        {
            GlobalLoggerNs.GlobalLogger.log($"Update items {type} {filter} {changes.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            JToken filterPars = getBasicJFilter(filter);
            filterPars = accessGrantor.dbMakeFilter(type, filterPars, user);

            if (objectupdater_config.SelectToken(type) != null)
            {
                string className = objectupdater_config.SelectToken(type).SelectToken("class").ToString();
                object[] args = { objectupdater_config.SelectToken(type).SelectToken("config") };
                ((AbstractObjectUpdater)Activator.CreateInstance(Type.GetType(className), args)).updateItems(user, filterPars, changes);
                return changes;
            }
            else
            {
                throw new Exception($"unsupported operation: {type}, updateItems");
            }
        }

        /// <summary>
        /// Supported only for type "alert" with an objectupdater_config entry. AlertObjectUpdater
        /// is built directly from that entry's "config", and the entry's "class" is not used.
        /// </summary>
        public override void addBlock(UserReturnModel user, string type, string[] ids, bool fakeBlock)
        {
            try
            {
                GlobalLoggerNs.GlobalLogger.log($"Add block {type} {ids.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);

                if ((type == "alert") && (objectupdater_config.SelectToken(type) != null))
                {
                    AlertObjectUpdater objectUpdater = new AlertObjectUpdater(objectupdater_config.SelectToken(type).SelectToken("config"));
                    objectUpdater.addBlock(user, ids, fakeBlock);
                }
                else
                {
                    throw new Exception($"unsupported operation: {type}, addBlock");
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Same rules as addBlock: only "alert", handled through AlertObjectUpdater.deleteBlock.
        /// </summary>
        public override void deleteBlock(UserReturnModel user, string type, string[] ids)
        {
            try
            {
                GlobalLoggerNs.GlobalLogger.log($"Delete block {type} {ids.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);

                if ((type == "alert") && (objectupdater_config.SelectToken(type) != null))
                {
                    AlertObjectUpdater objectUpdater = new AlertObjectUpdater(objectupdater_config.SelectToken(type).SelectToken("config"));
                    objectUpdater.deleteBlock(user, ids);
                }
                else
                {
                    throw new Exception($"unsupported operation: {type}, deleteBlock");
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }


        /// <summary>
        /// Non-file types are deleted by the configured object manipulator. File types are deleted
        /// by the file store under instanceLock.
        /// </summary>
        public override void deleteItems(UserReturnModel user, string type, string[] ids)
        {
            try
            {
                if (!fileTypes.Contains(type))
                {
                    deleteItemsDb(user, type, ids);
                }
                else
                {
                    lock (instanceLock)
                        fileStore.deleteItemsFile(user, type, ids);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Requires an objectmanip_config entry. Its "class" is instantiated with its "config"
        /// token, and deletion by id is delegated to it.
        /// </summary>
        private void deleteItemsDb(UserReturnModel user, string type, string[] ids)
        {
            if (objectmanip_config.SelectToken(type) != null)
            {
                string className = objectmanip_config.SelectToken(type).SelectToken("class").ToString();
                object[] args = { objectmanip_config.SelectToken(type).SelectToken("config") };
                ((AbstractObjectManip)Activator.CreateInstance(Type.GetType(className), args)).deleteItems(user, ids);
            }
            else
            {
                throw new Exception($"unsupported operation: {type}, deleteItems");
            }
        }

        /// <summary>
        /// The file store receives the saveFiles method as a delegate and saves attachments itself.
        /// The database path saves them first and passes the result to the comment writer.
        /// </summary>
        public override JToken addComment(UserReturnModel user, string type, string id, JToken comment, List<HttpPostedFile> files, string downloadEndpointUrl)
        {
            try
            {
                if (fileTypes.Contains(type))
                {
                    lock (instanceLock)
                        return fileStore.addComment_File(user, type, id, comment, files, downloadEndpointUrl, saveFiles);
                }
                else
                {
                    return addComment_Db(user, type, id, comment, files, downloadEndpointUrl);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Comments on file types cannot be updated, and that case throws at once.
        /// </summary>
        public override JToken updateComment(UserReturnModel user, string type, string id, JToken comment)
        {
            try
            {
                if (fileTypes.Contains(type))
                {
                    throw new Exception($"unsupported operation: {type}, updateComment");
                }
                else
                {
                    return updateComment_Db(user, type, id, comment);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Requires a commentwriter_config entry. Anonymous callers are rejected unless the entry's
        /// "anonymous" flag is true. saveFiles runs before writeComment, and the writer's returned
        /// token becomes the response.
        /// </summary>
        private JToken addComment_Db(UserReturnModel user, string type, string id, JToken comment, List<HttpPostedFile> files, string downloadEndpointUrl)
        {
            GlobalLoggerNs.GlobalLogger.log($"Add comment {type} {id} {comment.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            if (commentwriter_config.SelectToken(type) != null)
            {
                if (user == null)
                {
                    if (commentwriter_config.SelectToken(type).SelectToken("anonymous") == null || (!commentwriter_config.SelectToken(type).SelectToken("anonymous").ToObject<bool>()))
                    {
                        throw new DbAccessGrantorException("Can't anonymously perform this operation: " + type);
                    }
                }

                string className = commentwriter_config.SelectToken(type).SelectToken("class").ToString();
                object[] args = { commentwriter_config.SelectToken(type).SelectToken("config") };
                comment = ((AbstractCommentWriter)Activator.CreateInstance(Type.GetType(className), args)).writeComment(user, id, comment, saveFiles(files, null));
                return comment;
            }
            else
            {
                throw new Exception($"unsupported operation: {type}, addComment");
            }
        }

        /// <summary>
        /// Delegates to the configured comment writer's updateComment and returns its token.
        /// </summary>
        private JToken updateComment_Db(UserReturnModel user, string type, string id, JToken comment)
        {
            GlobalLoggerNs.GlobalLogger.log($"Add comment {type} {id} {comment.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            if (commentwriter_config.SelectToken(type) != null)
            {
                string className = commentwriter_config.SelectToken(type).SelectToken("class").ToString();
                object[] args = { commentwriter_config.SelectToken(type).SelectToken("config") };
                comment = ((AbstractCommentWriter)Activator.CreateInstance(Type.GetType(className), args)).updateComment(user, id, comment);
                return comment;
            }
            else
            {
                throw new Exception($"unsupported operation: {type}, addComment");
            }
        }

        /// <summary>
        /// File types use the file store under instanceLock, and other types use the comment
        /// writer's inquiry handling.
        /// </summary>
        public override JToken addInquiry(UserReturnModel user, string type, string id, JToken inquiry)
        {
            try
            {
                if (fileTypes.Contains(type))
                {
                    lock (instanceLock)
                        return fileStore.addInquiry_File(user, type, id, inquiry);
                }
                else
                {
                    return addInquiry_Db(user, type, id, inquiry);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// The writer's changeInquiry returns the stored inquiry, and the parent object is then
        /// re-read through getItem so the response shows the change. For an anonymous caller the
        /// anonymous_key comes from that returned inquiry.
        /// </summary>
        private JToken addInquiry_Db(UserReturnModel user, string type, string id, JToken inquiry)
        {
            GlobalLoggerNs.GlobalLogger.log($"Add inquiry {type} {id} {inquiry}", GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
            if (commentwriter_config.SelectToken(type) != null)
            {
                string className = commentwriter_config.SelectToken(type).SelectToken("class").ToString();
                object[] args = { commentwriter_config.SelectToken(type).SelectToken("config") };
                var commentWriter = (AbstractCommentWriter)Activator.CreateInstance(Type.GetType(className), args);
                inquiry = commentWriter.changeInquiry(user, id, inquiry);
                String filter = null;
                if (user == null)
                {
                    filter = new JObject(new JProperty("anonymous_key", inquiry.SelectToken("anonymous_key")?.ToString() ?? "")).ToString();
                }
                JToken result = getItem(user, type, id, filter);
                // When the stored inquiry carries an id, it is copied onto the returned object as
                // "inquiryid".
                if (inquiry != null && inquiry.SelectToken("id") != null)
                {
                    result["inquiryid"] = inquiry.SelectToken("id");
                }
                return result;
            }
            else
            {
                throw new Exception($"unsupported operation: {type}, addInquiry");
            }
        }

        /// <summary>
        /// The parent object is read through getItem first, so access rules and existence are
        /// checked before any file is saved. An anonymous caller proves access with key, passed as
        /// anonymous_key. Unlike the other public operations, errors here are not logged before
        /// they propagate.
        /// </summary>
        public override JToken addCommentFiles(UserReturnModel user, string type, string id, string cid, List<HttpPostedFile> files, string downloadEndpointUrl, string key = null)
        {
            string filter = null;
            if (user == null)
            {
                filter = new JObject(new JProperty("anonymous_key", key ?? "")).ToString();
            }
            JToken obj = getItem(user, type, id, filter);
            // The comment with id cid is taken out of the loaded object by the file store, for
            // database types as well as file types.
            JToken comment = fileStore.getComment(obj, cid);

            if (!fileTypes.Contains(type))
            {
                if (commentwriter_config.SelectToken(type) != null)
                {
                    string className = commentwriter_config.SelectToken(type).SelectToken("class").ToString();
                    object[] args = { commentwriter_config.SelectToken(type).SelectToken("config") };
                    return ((AbstractCommentWriter)Activator.CreateInstance(Type.GetType(className), args)).addFiles(user, id, comment, cid, saveFiles(files, null));
                }
                else
                {
                    throw new Exception($"unsupported operation: {type}, addComment");
                }
            }
            else
            {
                return fileStore.addCommentFiles_File(comment, files, downloadEndpointUrl, saveFiles);
            }
        }

        /// <summary>
        /// Non-file types are created by the configured object manipulator. File types are created
        /// by the file store under instanceLock.
        /// </summary>
        public override void create(UserReturnModel user, string type, JToken newObject)
        {
            try
            {
                if (!fileTypes.Contains(type))
                {
                    create_Db(user, type, newObject);
                }
                else
                {
                    lock (instanceLock)
                        fileStore.create_File(user, type, newObject);
                }
            }
            catch (Exception e)
            {
                GlobalLoggerNs.GlobalLogger.log(e.ToString(), GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                throw;
            }
        }

        /// <summary>
        /// Requires an objectmanip_config entry. Its "class" is instantiated with its "config" and
        /// performs the insert.
        /// </summary>
        private void create_Db(UserReturnModel user, string type, JToken newObject)
        {
            GlobalLoggerNs.GlobalLogger.log($"Create object {type} {newObject.ToString()}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            if (objectmanip_config.SelectToken(type) != null)
            {
                string className = objectmanip_config.SelectToken(type).SelectToken("class").ToString();
                object[] args = { objectmanip_config.SelectToken(type).SelectToken("config") };
                ((AbstractObjectManip)Activator.CreateInstance(Type.GetType(className), args)).create(user, newObject);
            }
            else
            {
                throw new Exception($"unsupported operation: {type}, create");
            }
        }

        /// <summary>
        /// Private so that only getInstance can build the service. All state comes from Reset.
        /// </summary>
        private DbDataService()
        {
            Reset();
        }

        /// <summary>
        /// For a signed-in user the key holds the privileged flag and the grantor-rewritten filter,
        /// so users whose effective filters match share one entry, for example
        /// "False:alert:date:{...}:0:50". Anonymous keys start with ":" and hold the raw filter
        /// text.
        /// </summary>
        private string getCacheKey(UserReturnModel user, string type, string sort, string filter, int from, int to)
        {
            if (user != null)
            {
                JToken f = getBasicJFilter(filter);
                f = accessGrantor.dbMakeFilter(type, f, user);

                return $"{hasSuperuserOrOrgadminAccess(user)}:{type}:{sort}:{f.ToString()}:{from}:{to}";
            }
            else
            {
                return $":{type}:{sort}:{filter}:{from}:{to}";
            }
        }

        /// <summary>
        /// Built like getCacheKey but without sort or range, since a count depends only on type and
        /// effective filter, for example "True:alert:{...}".
        /// </summary>
        private string getLengthCacheKey(UserReturnModel user, string type, string filter)
        {
            if (user != null)
            {
                JToken f = getBasicJFilter(filter);
                f = accessGrantor.dbMakeFilter(type, f, user);

                return $"{hasSuperuserOrOrgadminAccess(user)}:{type}:{f.ToString()}";
            }
            else
            {
                return $":{type}:{filter}";
            }

        }


    }
}

/*
 * Buffers log lines in memory and appends them to a daily text file under the site's /logs folder.
 * log stamps each line, drops it if its level is above the verbosity setting, adds it to a shared
 * cache and starts a task that drains the cache under instanceLock. The first drain opens the file
 * and starts a background thread. Every five seconds that thread flushes and switches to a new
 * file when the date-based name has changed. cacheLock guards the list, and instanceLock guards
 * the writer and the file names.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Web;
using System.Web.Configuration;
using System.Collections.Generic;
using System.Threading;

namespace GlobalLoggerNs
{
    static class LogLevel
    {
        public static class Level
        {
            public const int Warning = GlobalLogger.CRITICAL;
            public const int Info = GlobalLogger.LOG_INFO;
            public const int Debug = GlobalLogger.VERBOSE;
        }
    }

    static class LogLevels
    {
        public const int FATAL = GlobalLogger.CRITICAL;
        public const int INFO = GlobalLogger.LOG_INFO;
    }

    /// <summary>
    /// Output is "[local time] &lt;type hash&gt; *thread id* text". Type and hash stay empty when
    /// obj is null. Any exception from an overridden GetType or GetHashCode is swallowed so
    /// stamping cannot fail.
    /// </summary>
    class StringTimestampAdder  // Adds a timestamp followed by a space to the front of an input string
    {
        public static string Add(string input, object obj)
        {
            string type = "";
            string hash = "";
            try
            {
                if (obj != null)
                {
                    type = obj.GetType().ToString();
                    hash = obj.GetHashCode().ToString();
                }
            }
            catch (Exception) { }

            return String.Format("[{0}] <{1} {2}> *{3}* {4}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), type, hash, Thread.CurrentThread.ManagedThreadId.ToString(), input);
        }
    }

    class GlobalLogger
    {
        static TextWriter logger;
        /// <summary>
        /// A missing or non-numeric setting gives 0, which keeps only CRITICAL lines. A message
        /// passes when its level is less than or equal to this value, so 1 keeps CRITICAL and
        /// LOG_INFO but drops VERBOSE.
        /// </summary>
        static int verbosity = int.TryParse(WebConfigurationManager.AppSettings["verbosity"], out int verb_setting) ? verb_setting : 0;
        static string filename;
        static string new_filename;
        static object instanceLock = new object();
        static object cacheLock = new object();
        static bool initiated = false;

        static List<string> cache = new List<string>();

        public const int CRITICAL = 0;
        public const int LOG_INFO = 1;
        public const int VERBOSE = 2;


        private static string getLogFileName(HttpContext context)
        {
            // The name is the year, a zero-padded month and a zero-padded day joined by
            // underscores, mapped against the site root. A null context makes this throw.
            return context.Server.MapPath("/logs/" + String.Format("{0}_{1,2:00}_{2,2:00}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day) + ".txt");
        }


        private static void initiate(HttpContext context)
        {
            filename = getLogFileName(context);
            new_filename = filename;

            // Create writer
            logger = System.IO.File.AppendText(filename);

            // Start worker thread
            new Thread(() =>
            {
                // File switches happen only in this thread, so a new day's name set by innerLog
                // takes effect up to five seconds later. Until then lines still go to the old
                // file.
                while(true)
                {
                    Thread.Sleep(5000);
                    lock(GlobalLogger.instanceLock)
                    {
                        if(new_filename != filename)
                        {
                            logger.Close();
                            filename = new_filename;
                            logger = System.IO.File.AppendText(filename);
                        }

                        logger.Flush();
                    }
                }
            }) { IsBackground = true }.Start();

            initiated = true;
        }

        // Executed when an asynkron logging call is done.
        private static void innerLog(HttpContext context)
        {
            lock (GlobalLogger.instanceLock)
            {
                // Initialize if needed
                try
                {
                    if (!GlobalLogger.initiated)
                        GlobalLogger.initiate(context);
                }
                catch (Exception)
                {
                    // If the first initialisation fails, for example with no HttpContext, the
                    // message stays in the cache and a later successful call writes it.
                    return;
                }

                // Update date if needed
                try
                {
                    if (context != null)
                        GlobalLogger.new_filename = GlobalLogger.getLogFileName(context);
                }
                catch(Exception)
                {
                    GlobalLogger.new_filename = GlobalLogger.filename;
                }

                try
                {
                    // Copy cache
                    List<string> cache_copy = null;
                    // The cache is copied and then cleared under cacheLock, so callers of log are
                    // blocked only for the copy and not for the file write.
                    lock(GlobalLogger.cacheLock)
                    {
                        cache_copy = new List<string>(GlobalLogger.cache);
                        GlobalLogger.cache.Clear();
                    }

                    // Write all messages
                    foreach(string str in cache_copy)
                    {
                        logger.WriteLine(str);
                    }

                    // Flush
                    logger.Flush();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
        
        // Guarded public logging function, writes logentries asynchronously
        public static void log(string text, int verb, object obj)
        {
            string newtext = StringTimestampAdder.Add(text, obj);

            if(verb <= GlobalLogger.verbosity)
            {
                lock(cacheLock)
                {
                    GlobalLogger.cache.Add(newtext);
                }

                // HttpContext.Current is captured on the request thread because it is not
                // available inside the thread-pool task.
                var context = HttpContext.Current;
                Task.Run(() =>
                {
                    GlobalLogger.innerLog(context);
                });
            }
        }

        public static void log(string text, int verb)
        {
            log(text, verb, null);
        }

        // Destructor, attempt to flush to the file
        ~GlobalLogger()
        {
            lock(GlobalLogger.instanceLock)
            {
                GlobalLogger.logger.Flush();
            }
        }
    }
}

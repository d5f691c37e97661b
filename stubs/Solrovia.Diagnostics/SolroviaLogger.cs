// Replacement of the maker's Solrovia.Diagnostics library, written for this project.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using log4net;
using log4net.Config;
using Solrovia.Emcs.MessageBus;
using Solrovia.Server.Configuration;

namespace Solrovia.Diagnostics
{
    /// <summary>
    /// A log4net logger that writes the event id into the line. log4net is configured from the
    /// log4net.config file in the application's folder, and again half a second after each change
    /// to it. The file appenders write into GetLogPath(), named after ComponentIdentification.String().
    /// </summary>
    public class SolroviaLogger
    {
        private const string LOG4NET_CONFIG_FILE = "log4net.config";
        private const int RELOAD_DELAY = 500;
        private static readonly FileSystemWatcher watcher;
        private static readonly Timer reloadTimer;
        private readonly ILog log;

        static SolroviaLogger()
        {
            GlobalContext.Properties["LogPath"] = GetLogPath();
            GlobalContext.Properties["LogName"] = ComponentIdentification.String();
            configure();

            reloadTimer = new Timer(state => configure());
            watcher = new FileSystemWatcher(Path.GetDirectoryName(GetLog4ConfigPath()), LOG4NET_CONFIG_FILE);
            FileSystemEventHandler changed = (sender, e) => reloadTimer.Change(RELOAD_DELAY, Timeout.Infinite);
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Reads the file without keeping others from writing it, unlike log4net's own watcher,
        /// so that the level can be set while log4net reloads. A half-written file is left for
        /// the reload that its last change brings.
        /// </summary>
        private static void configure()
        {
            try
            {
                var doc = new XmlDocument();
                using (var stream = new FileStream(GetLog4ConfigPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    doc.Load(stream);
                XmlConfigurator.Configure(LogManager.GetRepository(typeof(SolroviaLogger).Assembly), doc.DocumentElement);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Can't configure log4net from {0}: {1}", GetLog4ConfigPath(), ex.Message);
            }
        }

        private SolroviaLogger(ILog log)
        {
            this.log = log;
        }

        public static SolroviaLogger GetLogger(Type type)
        {
            return GetLogger(type, null);
        }

        /// <param name="subsystem">Appended to the type's name as the logger name; null for none.</param>
        public static SolroviaLogger GetLogger(Type type, string subsystem)
        {
            string name = subsystem == null ? type.FullName : type.FullName + "." + subsystem;
            return new SolroviaLogger(LogManager.GetLogger(typeof(SolroviaLogger).Assembly, name));
        }

        public static string GetLogPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        }

        public static string GetLog4ConfigPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LOG4NET_CONFIG_FILE);
        }

        public static string[] GetLogFileNames(BaseLogicalAddress address, string componentBaseName)
        {
            return GetLogFileNames(componentBaseName);
        }

        /// <summary>
        /// The current file (baseName.log) and its rolled copies (baseName.log.N) in the log folder.
        /// </summary>
        public static string[] GetLogFileNames(string baseName)
        {
            string current = baseName + ".log";
            if (!Directory.Exists(GetLogPath()))
                return new string[0];
            return Directory.GetFiles(GetLogPath(), current + "*")
                .Where(f =>
                {
                    string name = Path.GetFileName(f);
                    int n;
                    return name == current || (name.StartsWith(current + ".") && int.TryParse(name.Substring(current.Length + 1), out n));
                })
                .ToArray();
        }

        public bool IsDebugEnabled
        {
            get { return log.IsDebugEnabled; }
        }

        public void Debug(string message) { log.Debug(message); }
        public void Debug(EventId eventId, string message) { log.Debug(withId(eventId, message)); }

        public void Debug(Func<string> message)
        {
            if (log.IsDebugEnabled)
                log.Debug(message());
        }

        public void Info(string message) { log.Info(message); }
        public void Info(EventId eventId, string message) { log.Info(withId(eventId, message)); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }
        public void InfoFormat(EventId eventId, string format, params object[] args) { log.Info(withId(eventId, string.Format(format, args))); }

        public void Warn(string message) { log.Warn(message); }
        public void Warn(string message, Exception ex) { log.Warn(message, ex); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }
        public void WarnFormat(EventId eventId, string format, params object[] args) { log.Warn(withId(eventId, string.Format(format, args))); }

        public void Error(string message) { log.Error(message); }
        public void Error(string message, Exception ex) { log.Error(message, ex); }
        public void Error(EventId eventId, object message) { log.Error(withId(eventId, message)); }
        public void Error(EventId eventId, string message, Exception ex) { log.Error(withId(eventId, message), ex); }

        private static string withId(EventId eventId, object message)
        {
            return string.Format("[{0}] {1}", eventId, message);
        }
    }
}

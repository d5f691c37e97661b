/*
 * Reads and changes the minimum level of LevelRangeFilter entries in a log4net XML configuration
 * file. Each constructor loads the file and validates it at once, so construction fails unless at
 * least one file appender's range filter has a LevelMin, every such filter has one, and all those
 * values agree. GetLevel reads the loaded document; SetLevel edits it and writes it back to the
 * same path. Every problem is logged and thrown as a LogException through reportError.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net.Appender;
using log4net.Core;
using Solrovia.Diagnostics;

namespace Solrovia.LogManagement
{
    public class Log4NetConfigFileManager
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType, null);

        private readonly string configFilePath;

        /// <summary>
        /// Kept in memory after init: SetLevel changes it and saves it, and GetLevel reads it, so
        /// edits made to the file by others after loading are not seen.
        /// </summary>
        private XDocument xdoc;

        public Log4NetConfigFileManager()
        {
            configFilePath = SolroviaLogger.GetLog4ConfigPath();
            init();
        }

        public Log4NetConfigFileManager(string configFilePath)
        {
            this.configFilePath = configFilePath;
            init();
        }

        public Level GetLevel()
        {
            log.Info("Received GetLevel request");
            // Elements("log4net") on the document yields only the root, so the root element must
            // be log4net. Unlike SetLevel, this checks every appender, not just file appenders,
            // and returns the first LevelMin it finds.
            foreach (XElement appender in xdoc.Elements("log4net").Elements("appender"))
            {
                XElement levelFilter = appender.Elements("filter").FirstOrDefault(f => f.Attribute("type").Value == "log4net.Filter.LevelRangeFilter");
                if (levelFilter != null)
                {
                    XElement minLevelElement = levelFilter.Elements("param").FirstOrDefault(el => el.Attribute("name").Value == "LevelMin");
                    if (minLevelElement != null)
                    {
                        string levelStr = minLevelElement.Attribute("value").Value;
                        log.InfoFormat("Returned logging level={0}", levelStr);
                        return levelFromString(levelStr);
                    }
                }
            }
            // reportError always throws, so callers get a LogException rather than the null below.
            reportError(LogException.Cause.CantGetLevel, EventId.Log4NetCantGetLevel);
            return null;
        }

        public void SetLevel(Level level)
        {
            log.InfoFormat("Setting logging level to {0}", level.Name);
            foreach (XElement appender in xdoc.Elements("log4net").Elements("appender"))
            {
                XAttribute typeAttr = appender.Attributes().FirstOrDefault(a => a.Name == "type");
                if (typeAttr != null)
                {
                    // Appending ",log4net" looks the type name up in the log4net assembly; if it
                    // can't be resolved, GetType returns null and IsAssignableFrom returns false,
                    // so the appender is skipped.
                    Type fileAppenderType = Type.GetType(typeAttr.Value + ",log4net");
                    if (typeof (FileAppender).IsAssignableFrom(fileAppenderType))
                    {
                        XElement levelFilter = appender.Elements("filter").FirstOrDefault(f => f.Attribute("type").Value == "log4net.Filter.LevelRangeFilter");
                        if (levelFilter != null)
                        {
                            XElement minLevelElement = levelFilter.Elements("param").FirstOrDefault(el => el.Attribute("name").Value == "LevelMin");
                            if (minLevelElement != null)
                            {
                                // found filter - change its minimal level
                                minLevelElement.SetAttributeValue("value", level.Name);
                            }
                        }
                    }
                }
            }
            // The whole document is written back over the file; appenders without a range filter
            // or a LevelMin keep their settings.
            xdoc.Save(configFilePath);
        }

        private void init()
        {
            xdoc = XDocument.Load(configFilePath);

            string currentLogLevelStr = "";
            // find all appender filters that are log4net.Filter.LevelRangeFilter
            foreach (XElement appender in xdoc.Elements("log4net").Elements("appender"))
            {
                XAttribute typeAttr = appender.Attributes().FirstOrDefault(a => a.Name == "type");
                if (typeAttr != null)
                {
                    Type fileAppenderType = Type.GetType(typeAttr.Value + ",log4net");
                    if (typeof (FileAppender).IsAssignableFrom(fileAppenderType))
                    {
                        XElement levelFilter = appender.Elements("filter").FirstOrDefault(f => f.Attribute("type").Value == "log4net.Filter.LevelRangeFilter");
                        if (levelFilter != null)
                        {
                            XElement minLevelElement = levelFilter.Elements("param").FirstOrDefault(el => el.Attribute("name").Value == "LevelMin");
                            if (minLevelElement == null)
                            {
                                reportError(LogException.Cause.NoMinLevelSpecifiedInFilter, EventId.Log4NetNoMinLevelSpecifiedInFilter);
                            }
                            else if (minLevelElement.Attribute("value").Value != currentLogLevelStr)
                            {
                                // An empty value means this is the first LevelMin found, so it is
                                // only recorded; a later differing one throws. Example: INFO,
                                // INFO, DEBUG records INFO, skips the second, and throws
                                // LogLevelsDifferInConfig on DEBUG.
                                if (!string.IsNullOrEmpty(currentLogLevelStr))
                                    reportError(LogException.Cause.LogLevelsDifferInConfig, EventId.Log4NetLogLevelsDifferInConfig);

                                // save current value
                                currentLogLevelStr = minLevelElement.Attribute("value").Value;
                            }
                        }
                    }
                }
            }
            // Reached with an empty value when no file appender has a range filter with a
            // LevelMin.
            if (string.IsNullOrEmpty(currentLogLevelStr))
                reportError(LogException.Cause.CantGetLevel, EventId.Log4NetCantGetLevel);
        }

        private static Level levelFromString(string str)
        {
            // Matching is exact and case-sensitive: "warn", "ALL" or "OFF" fall through to
            // UnknownLevelValue.
            if (str == "DEBUG")
                return Level.Debug;
            if (str == "INFO")
                return Level.Info;
            if (str == "WARN")
                return Level.Warn;
            if (str == "ERROR")
                return Level.Error;
            if (str == "FATAL")
                return Level.Fatal;
            
            reportError(LogException.Cause.UnknownLevelValue, EventId.Log4NetUnknownLevelValue);
            return null;
        }

        private static void reportError(LogException.Cause cause, EventId eventId)
        {
            // The error is logged before throwing, so it is recorded even if the caller swallows
            // the exception.
            log.Error(eventId, cause);
            throw new LogException(cause, eventId);
        }
    }
}

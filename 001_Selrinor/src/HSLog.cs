/*
 * Sets up log4net logging under an application support directory and lets callers change the level
 * afterwards. Init creates log and config subdirectories, writes a default XML configuration for a
 * size-rolling file appender when none exists, and configures log4net from it. Only after a
 * successful Init does SetLogLevel work; it pushes the chosen level into every log4net repository
 * and logger. Log writes a message through the root logger.
 */
using System;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Repository.Hierarchy;
using log4net.Core;

namespace Selrinor
{
    public class HSLog
    {
        /// <summary>
        /// Set by a successful Init and checked by SetLogLevel; nothing resets it.
        /// </summary>
        static bool initialized = false;
        /// <summary>
        /// Reported by GetLogLevel but applied to log4net only by SetLogLevel, so after Init alone
        /// this reads INFO while the default config logs at ALL.
        /// </summary>
        static HSLogLevel level = HSLogLevel.INFO;

        public static bool Init(string theApplicationSupportDir, ref FError error)
        {
            string _exeFileName = Path.GetFileNameWithoutExtension(new HSLog().GetType().Assembly.Location);
            // When GetWindowsPath returns null, Init returns false with whatever error it left.
            // Directory creation below runs outside the try, so its exceptions reach the caller
            // rather than becoming an FError.
            string logDir = Strings.GetWindowsPath(Strings.GetStringByAppendingPathComponent(theApplicationSupportDir, "log"), ref error);

            Console.WriteLine("log dir: " + logDir);
            if (logDir == null)
            {
                return false;
            }
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            string configDir = Strings.GetWindowsPath(Strings.GetStringByAppendingPathComponent(theApplicationSupportDir, "config"), ref error);
            if (configDir == null)
            {
                return false;
            }
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            // Built with forward slashes and converted by GetWindowsPath inside the try. Both file
            // names derive from the executable name: an assembly Foo.exe uses Foo_log.config and
            // FooLog.txt.
            string logConfigFile = theApplicationSupportDir + "/config/" + _exeFileName + "_log.config";

            try
            {
                string logFile = logDir + "\\" + _exeFileName + "Log.txt";
                string logConfigFileWindows = Strings.GetWindowsPath(logConfigFile, ref error);

                // Write default log.config file if needed.
                var logConfigFileInfo = new FileInfo(logConfigFileWindows);
                // An existing config file is used as it stands, so the log path and rolling
                // settings written here take effect only when the file is first created. These
                // defaults keep ten backups of up to 100MB each at level ALL.
                if (!logConfigFileInfo.Exists)
                {
                    string[] logConfigLines = {
                        "<log4net>",
                            "<appender name=\"RollingFileAppender\" type=\"log4net.Appender.RollingFileAppender\">",
                            "<file value=\"" + logFile + "\" />",
                            "<appendToFile value=\"true\" />",
                            "<rollingStyle value=\"Size\" />",
                            "<maxSizeRollBackups value=\"10\" />",
                            "<maximumFileSize value=\"100MB\" />",
                            "<staticLogFileName value=\"true\" />",
                            "<layout type=\"log4net.Layout.PatternLayout\">",
                            "<conversionPattern value=\"%d [%t] %-5p %m%n\" />",
                            "</layout>",
                            "</appender>",
                            "<root>",
                            "<level value=\"ALL\" />",
                            "<appender-ref ref=\"RollingFileAppender\" />",
                            "</root>",
                        "</log4net>",
                    };
                    File.WriteAllLines(logConfigFileWindows, logConfigLines);
                }
                log4net.Config.XmlConfigurator.Configure(logConfigFileInfo);
                var log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                log.Info("configured logging according to " + logConfigFileWindows);
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to initialize logging from config file: " + e.Message);
                // Any failure while writing or loading the config becomes an FError in
                // HSLogErrorDomain with code -1.
                error = new FError("HSLogErrorDomain", -1, e.Message);
                return false;
            }
            initialized = true;
            return true;
        }

        public static HSLogLevel GetLogLevel()
        {
            return level;
        }

        public static bool SetLogLevel(HSLogLevel theLevel, ref FError error)
        {
            if (!initialized)
            {
                error = new FError("HSLogErrorDomain", -1, "not initialized");
                return false;
            }
            level = theLevel;
            Hierarchy log4netRepoHierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            // All is kept only for a value outside the five enum members.
            log4net.Core.Level log4netLevel = log4net.Core.Level.All;
            switch (theLevel)
            {
                case HSLogLevel.NONE:
                    log4netLevel = log4net.Core.Level.Off;
                    break;
                case HSLogLevel.ERROR:
                    log4netLevel = log4net.Core.Level.Error;
                    break;
                case HSLogLevel.WARN:
                    log4netLevel = log4net.Core.Level.Warn;
                    break;
                case HSLogLevel.INFO:
                    log4netLevel = log4net.Core.Level.Info;
                    break;
                case HSLogLevel.DEBUG:
                    log4netLevel = log4net.Core.Level.Debug;
                    break;
            }

            // Sets both the repository threshold and the level of each existing logger; loggers
            // created later have no level of their own and follow the root level set below.
            foreach (var repo in log4net.LogManager.GetAllRepositories())
            {
                repo.Threshold = log4netLevel;
                foreach (Logger logger in ((Hierarchy)repo).GetCurrentLoggers())
                {
                    logger.Level = log4netLevel;
                }
            }

            ((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = log4netLevel;
            ((Hierarchy)log4net.LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);

            Log("set log level to " + theLevel.ToString() + " (" + log4netLevel + ")");
            return true;
        }

        /// <summary>
        /// Logs on the root logger at Level.Off, log4net's highest level, so messages pass whatever
        /// threshold SetLogLevel applied, including NONE.
        /// </summary>
        public static void Log(string msg)
        {
            Hierarchy log4netRepoHierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            log4netRepoHierarchy.Root.Log(log4net.Core.Level.Off, msg, null);
        }
    }

    /// <summary>
    /// Ordered from no logging to the most detail; SetLogLevel maps each member to the matching
    /// log4net level.
    /// </summary>
    public enum HSLogLevel
    {
        NONE,
        ERROR,
        WARN,
        INFO,
        DEBUG
    }
}

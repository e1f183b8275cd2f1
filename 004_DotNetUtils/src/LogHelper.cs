/*
 * Wraps one process-wide log4net logger behind static level methods that write each message and,
 * for debug through error, also forward it to an optional notify sink. InitLogger must run first,
 * because every level method checks the stored logger through VerifyLogger. The other helpers act
 * on the log4net repository directly: they change an appender's file, set logger levels, or build
 * a size-rolling file appender attached to the root.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using DotNetUtils.Interfaces;

namespace DotNetUtils {
		public class LogHelper {
				/// <summary>
				/// Set by the first InitLogger call and never replaced. The Is*Enabled properties
				/// read it without VerifyLogger, so they also need InitLogger to have run.
				/// </summary>
				private static ILog _log;
				private static ILogEventNotify _logEventNotify;

				// call once upon app startup
				public static ILog InitLogger(string logName, string path, bool readConfig = false) {
						// Only the first call configures anything; later calls return the existing
						// logger and ignore their arguments.
						if (_log == null) {
								// when used in config file: ${LogPath} instead of %property{LogPath}
								log4net.GlobalContext.Properties["LogPath"] = path;

								// when BasicConfigurator.Configure() is used, it will create new Root
								// when config is read from app.config  log4net section actual root names will be used
								if (readConfig) {
										// Runs after LogPath is stored, so file paths in the
										// config that refer to it resolve.
										XmlConfigurator.Configure();
								}

								_log = LogManager.GetLogger(logName);
						}

						return _log;
				}

				public static void SetEventNotify(ILogEventNotify log) {
						_logEventNotify = log;
				}

				public static void ChangeFileName(string appenderName, string newFileName) {
						if (string.IsNullOrWhiteSpace(appenderName) || string.IsNullOrWhiteSpace(newFileName)) {
								throw new Exception("Null/Empty appender or newFileName");
						}

						// Names are matched case-insensitively. A match that is not a FileAppender
						// becomes null through the as-cast and raises the same not-found error.
						var fileAppender = LogManager.GetRepository().GetAppenders()
								.FirstOrDefault(ap => ap.Name.ToLower() == appenderName.ToLower()) as FileAppender;
						if (fileAppender == null) {
								throw new Exception("Appender not found " + appenderName);
						}

						fileAppender.File = newFileName;
						// log4net applies appender settings in ActivateOptions, so the new path
						// takes effect only after this call.
						fileAppender.ActivateOptions();
				}

				public static ILog GetLogger() {
						return _log;
				}

				private static void VerifyLogger() {
						if (_log == null) {
								throw new Exception("_log is null - you forgot to call LogHelper.InitLogger(). Bad you!");
						}
				}

				// level names: OFF, FATAL, ERROR, WARN, INFO, DEBUG, ALL
				public static void SetRootLevel(log4net.Core.Level level) {
						VerifyLogger();
						((Hierarchy)_log.Logger.Repository).Root.Level = level; // no effect when BasicConfigurator.Configure() is used
				}

				public static void Debug(string message) {
						VerifyLogger();
						_log.Debug(message);
						_logEventNotify?.LogDebug(message);
				}

				public static void Debug(string format, params object[] prms) {
						VerifyLogger();
						// string.Format runs first, so a format that does not fit its arguments
						// throws FormatException, and nothing is logged or forwarded.
						var m = string.Format(format, prms);
						_log.Debug(m);
						_logEventNotify?.LogDebug(m);
				}

				public static bool IsDebugEnabled => _log.IsDebugEnabled;

				public static void Info(string message) {
						VerifyLogger();
						_log.Info(message);
						_logEventNotify?.LogInfo(message);
				}

				public static void Info(string format, params object[] prms) {
						VerifyLogger();
						var m = string.Format(format, prms);
						_log.Info(m);
						_logEventNotify?.LogInfo(m);
				}

				public static bool IsInfoEnabled => _log.IsInfoEnabled;

				public static void Warn(string message) {
						VerifyLogger();
						_log.Warn(message);
						_logEventNotify?.LogWarn(message);
				}

				public static void Warn(string format, params object[] prms) {
						VerifyLogger();
						var m = string.Format(format, prms);
						_log.Warn(m);
						_logEventNotify?.LogWarn(m);
				}

				public static bool IsWarnEnabled => _log.IsWarnEnabled;

				public static void Error(string message) {
						VerifyLogger();
						_log.Error(message);
						_logEventNotify?.LogError(message);
				}

				public static void Error(string format, params object[] prms) {
						VerifyLogger();
						var m = string.Format(format, prms);
						_log.Error(m);
						_logEventNotify?.LogError(m);
				}

				public static bool IsErrorEnabled => _log.IsErrorEnabled;

				public static void Fatal(string message) {
						VerifyLogger();
						// Fatal messages are not forwarded to the notify sink.
						_log.Fatal(message);
				}

				public static void Fatal(string format, params object[] prms) {
						VerifyLogger();
						_log.Fatal(string.Format(format, prms));
				}

				public static void SetLevel(string loggerName, string levelName) {
						var logger = (Logger)LogManager.GetLogger(loggerName).Logger;
						// Looks the level up by name in the hierarchy's level map. This does not
						// call VerifyLogger, so it works before InitLogger.
						logger.Level = logger.Hierarchy.LevelMap[levelName];
				}

				public static void AddAppender(string loggerName, log4net.Appender.IAppender appender) {
						// need following hack cause GetLogger().Logger returns one instance, and modifications will be lost after call

						var h = (log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository();
						// loggerName is not consulted. The appender joins the repository root, so
						// it receives events from every logger whose events reach root.
						h.Root.AddAppender(appender);
				}

				public static log4net.Appender.IAppender CreateFileAppender(string name, string fileName) {
						var appender = new RollingFileAppender();
						// The name parameter is not used. ChangeFileName can retarget this
						// appender through this fixed name, since RollingFileAppender derives from
						// FileAppender.
						appender.Name = "RollingFileAppender";
						appender.File = fileName;
						appender.StaticLogFileName = true;
						appender.AppendToFile = true;
						// Rolls by size: at 10MB the file moves to a numbered backup, and at most
						// 10 backups are kept. PreserveLogFileNameExtension puts the number before
						// the extension.
						appender.RollingStyle = RollingFileAppender.RollingMode.Size;
						appender.MaxSizeRollBackups = 10;
						appender.MaximumFileSize = "10MB";
						appender.PreserveLogFileNameExtension = true;

						var layout = new PatternLayout {
								ConversionPattern = $"%utcdate [%logger] [%thread] - %-5level - %message%newline"
						};

						appender.Layout = layout;
						// The layout is activated before the appender, and both before
						// BasicConfigurator attaches the appender to the root logger.
						layout.ActivateOptions();

						appender.ActivateOptions();
						BasicConfigurator.Configure(appender);

						return appender;
				}

				public static void ShutDown() {
						// Flushes and closes the appenders of all log4net repositories.
						LogManager.Shutdown();
				}
		}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quatetec.Util;

namespace Quatetec.AppBase
{
    /// <summary>
    /// A nearly full-featured logger similar to Serilog. Initialized
    /// by AppBase as AppBase.Logging instance. Output targets are
    /// pluggable: pass any number of <see cref="LogTarget"/> instances
    /// into the constructor. When none are supplied, the previous
    /// default set (file + runtime string + web) is installed.
    /// </summary>
    public class AppLogging
    {
        // Level of logging
        private LogLevel _logLevel;

        // persistent settings names
        private const string ISWEBLOGENABLED_SETTINGSNAME = "IsWeblogEnabled";
        /// <summary>
        /// Both setting names are read in this class; renaming either loses the persisted value
        /// from earlier sessions.
        /// </summary>
        private const string LOGLEVEL_SETTINGSNAME = "LogLevel";

        // Output targets receive every emitted log line in order. Mutated
        // only via the constructor and AddTarget; iteration happens on
        // whatever thread called the log method.
        private readonly List<LogTarget> _targets = new List<LogTarget>();

        /// <summary>
        /// Nothing in this class ever sets this to false, so untagged Info ignores the LogLevel
        /// gate that tagged Info applies.
        /// </summary>
        private bool m_bLogInfoMessages = true;

        /// <summary>
        /// A null or empty sequence installs the default file, runtime and web targets; passing any
        /// target suppresses all three defaults.
        /// </summary>
        public AppLogging(IEnumerable<LogTarget> targets = null)
        {
            if (targets != null)
            {
                _targets.AddRange(targets);
            }

            // Checked after AddRange so that an empty but non-null sequence also falls back to the
            // defaults.
            if (_targets.Count == 0)
            {
                _targets.AddRange(CreateDefaultTargets());
            }

            // load global LogLevel
            // Requires AppBase.Singleton and its Settings to exist before this constructor runs,
            // as does the default target factory.
            _logLevel = AppBase.Singleton.Settings.GetEnumValue(LOGLEVEL_SETTINGSNAME, LogLevel.Log);

            // tell every target a new session started
            foreach (var t in _targets)
            {
                // Runs after the level is loaded, so targets see the session start before any
                // message.
                t.SessionStart(AppBase.Singleton.FullAppVersion);
            }

            // route HTTP errors from Util-level code into Warn
            Util.HttpClientAsyncWebAccess.Logger = (tag, msg) => Warn(tag, msg);
        }

        /// <summary>
        /// Lazy iterator: each target is built only when AddRange enumerates it, so the singleton
        /// values are read at that moment.
        /// </summary>
        private static IEnumerable<LogTarget> CreateDefaultTargets()
        {
            string strLogFile = System.IO.Path.Combine(
                AppBase.Singleton.AppDataPath,
                AppBase.Singleton.Manifest.AppBaseName + "Log.txt");

            // The log file sits in AppDataPath, named from AppBaseName, e.g. base name "UV" gives
            // "UVLog.txt".
            yield return new FileLogTarget(strLogFile) { Name = "file" };
            yield return new RuntimeStringLogTarget() { Name = "runtime", Capacity = 500 };
            // Web logging defaults to enabled when the setting has never been stored.
            yield return new WebLogTarget()
            {
                Name = "web",
                Product = AppBase.Singleton.Manifest.AppProductID + "_" + AppBase.OperatingSystem.ToString(),
                ClientId = AppBase.Singleton.AppInstallationGUID,
                DeviceName = AppBase.Singleton.DeviceName,
                Enabled = AppBase.Singleton.Settings.GetBoolValue(ISWEBLOGENABLED_SETTINGSNAME, true),
            };
        }

        /// <summary>Current minimum-level gate. Persisted across sessions.</summary>
        public LogLevel LogLevel
        {
            get { return _logLevel; }
            set
            {
                // Writes to settings only on a real change, so repeated assignment of the same
                // level costs no settings write.
                if (_logLevel != value)
                {
                    _logLevel = value;
                    AppBase.Singleton.Settings.SetEnumValue(LOGLEVEL_SETTINGSNAME, _logLevel);
                }
            }
        }

        /// <summary>
        /// Exposes the live list; AddTarget changes it while callers hold the reference.
        /// </summary>
        public IReadOnlyList<LogTarget> Targets => _targets;

        public void AddTarget(LogTarget target)
        {
            // Null targets are dropped silently rather than thrown, so Dispatch never meets a null
            // entry.
            if (target != null) _targets.Add(target);
        }

        /// <summary>
        /// Returns only the first target of that type; a second FileLogTarget is invisible to
        /// FileName, GetFullLogText and ClearLog.
        /// </summary>
        public T GetTarget<T>() where T : LogTarget
            => _targets.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Absolute path of the rolling text log, or empty when no
        /// <see cref="FileLogTarget"/> is registered.
        /// </summary>
        public string FileName
            => this.GetTarget<FileLogTarget>()?.FilePath ?? "";

        public string GetFullLogText()
            => this.GetTarget<FileLogTarget>()?.ReadAll() ?? "";

        public void ClearLog()
        {
            this.GetTarget<FileLogTarget>()?.Clear();
        }

        /// <summary>
        /// Logging is messages which are generated regardless of the LogLevel.
        /// For general application messages use Info, Warn, Error.
        /// </summary>
        /// <param name="sMessage"></param>
        public void Log(string sMessage)
        {
            // Gating relies on enum order: a message passes when its level is at or above the
            // current minimum.
            if (_logLevel <= LogLevel.Log)
            {
                Dispatch(LogLevel.Log, "", sMessage);
            }
        }
        /// <summary>
        /// Logging is messages with tag which are generated regardless of the LogLevel.
        /// For general application messages use Info, Warn, Error.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="s"></param>
        public void Log(string tag, string s)
        {
            if (_logLevel <= LogLevel.Log)
            {
                Dispatch(LogLevel.Log, tag, s);
            }
        }

        /// <summary>
        /// Info methods for general application messages about normal operation.
        /// These appear on normal systems a couple of times per process.
        /// </summary>
        /// <param name="s"></param>
        public void Info(string sMessage)
        {
            if (m_bLogInfoMessages)
            {
                Dispatch(LogLevel.Info, "", sMessage);
            }
        }

        /// <summary>
        /// Info methods with a tag.
        /// </summary>
        /// <param name="s"></param>
        public void Info(string tag, string s)
        {
            if (_logLevel <= LogLevel.Info)
            {
                Dispatch(LogLevel.Info, tag, s);
            }
        }

        /// <summary>
        /// Warn methods for warnings. Occur rarely during normal operation.
        /// </summary>
        /// <param name="s"></param>
        public void Warn(string s)
        {
            if (_logLevel <= LogLevel.Warn)
            {
                Dispatch(LogLevel.Warn, "", s);
            }
        }
        /// <summary>
        /// Warn methods with a tag.
        /// </summary>
        /// <param name="s"></param>
        public void Warn(string tag, string s)
        {
            if (_logLevel <= LogLevel.Warn)
            {
                Dispatch(LogLevel.Warn, tag, s);
            }
        }

        /// <summary>
        /// Error methods are for errors which do not result in a Exception but
        /// requires a call to SendToRemote.
        /// </summary>
        /// <param name="s"></param>
        public void Error(string s)
        {
            // Error is never gated by LogLevel and always reaches every target and the LogEvent.
            Dispatch(LogLevel.Error, "", s);
        }
        /// <summary>
        /// Error methods with a tag.
        /// </summary>
        /// <param name="s"></param>
        public void Error(string tag, string s)
        {
            Dispatch(LogLevel.Error, tag, s);
        }

        /// <summary>
        /// Exception methods handles exceptions. The default logging setting for 
        /// exceptions is LogLevel.Error. This ensures the exceptions are sent to the
        /// web page. Use the asLogLevel to would down the settings.
        /// </summary>
        public void Exception(Exception x, string sMethodName, LogLevel asLogLevel = LogLevel.Error)
        {
            // A null tag takes the untagged event constructor in the overload below.
            Exception(null, x, sMethodName, asLogLevel);
        }
        /// <summary>
        /// Not gated by LogLevel; asLogLevel only labels the entry for the targets and listeners.
        /// </summary>
        public void Exception(string tag, Exception x, string sMethodName, LogLevel asLogLevel = LogLevel.Error)
        {
            // Build the structured, full-chain message. Includes inner-exception
            // type+message+stack at every level so the caller doesn't have to.
            var combined = "Exception in " + sMethodName + ":\n"
                         + _FormatException(x);

            foreach (var t in _targets)
            {
                // Targets get an empty tag rather than null, matching what Dispatch passes for
                // untagged calls.
                t.Send(asLogLevel, tag ?? "", combined);
            }
            if (string.IsNullOrEmpty(tag))
            {
                OnLogEvent(new LogEventArgs(combined, asLogLevel));
            }
            else
            {
                OnLogEvent(new LogEventArgs(tag, combined, asLogLevel));
            }
        }

        /// <summary>
        /// Walks the InnerException chain and produces an indented trace of
        /// type+message+StackTrace at every level.
        /// </summary>
        private static string _FormatException(Exception x)
        {
            // A null exception still produces an entry, so callers need no null check.
            if (x == null) return "<null>";

            var sb = new StringBuilder();
            var current = x;
            int depth = 0;
            while (current != null)
            {
                // Depth 0 is the outer exception; e.g. one inner gives the header "---> Inner #1:
                // " before its type.
                if (depth > 0)
                    sb.Append('\n').Append("---> Inner #").Append(depth).Append(": ");
                sb.Append(current.GetType().FullName ?? current.GetType().Name);
                sb.Append(": ").Append(current.Message ?? "<no message>");
                if (!string.IsNullOrEmpty(current.StackTrace))
                    sb.Append('\n').Append(current.StackTrace);
                else
                    sb.Append("\n<no stack trace>");
                // Walks until InnerException is null; AggregateException children beyond the first
                // inner are not listed.
                current = current.InnerException;
                depth++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Forced info always passes through every target, regardless of the
        /// per-target minimum level.
        /// </summary>
        public void ForceInfo(string sMessage)
        {
            // SendForced lets targets bypass their own minimum level; the global LogLevel is not
            // consulted either.
            foreach (var t in _targets)
            {
                t.SendForced("", sMessage);
            }
            OnLogEvent(new LogEventArgs(sMessage, LogLevel.Info));
        }

        /// <summary>
        /// DEPRECATED – Legacy unconditional logging path. New code should
        /// use <see cref="ForceInfo(string)"/> to make the unconditional
        /// intent explicit, or one of the level-gated helpers
        /// (<see cref="Info(string)"/> / <see cref="Warn(string)"/> /
        /// <see cref="Error(string)"/>) instead.
        /// </summary>
        [Obsolete("Use ForceInfo / Info / Warn / Error instead. Kept as a pass-through.")]
        public void Message(string sMessage) => ForceInfo(sMessage);

        /// <summary>
        /// DEPRECATED – Legacy unconditional logging path with timestamp
        /// flag. New code should use <see cref="ForceInfo(string)"/>.
        /// </summary>
        [Obsolete("Use ForceInfo / Info / Warn / Error instead. Kept as a pass-through.")]
        public void Message(string sMessage, bool bAddTimestamp) => ForceInfo(sMessage);

        /// <summary>
        /// DEPRECATED – Legacy unconditional logging path with timestamp
        /// and newline flags. New code should use
        /// <see cref="ForceInfo(string)"/>.
        /// </summary>
        [Obsolete("Use ForceInfo / Info / Warn / Error instead. Kept as a pass-through.")]
        public void Message(string sMessage, bool bAddTimestamp, bool bAddNewLine) => ForceInfo(sMessage);

        /// <summary>
        /// Dispatches the message as a tagged Info entry. The properties and
        /// the stack trace flag are currently ignored.
        /// </summary>
        /// <param name="sMethodName"></param>
        /// <param name="sMessage"></param>
        /// <param name="vProperties"></param>
        /// <param name="fAddStackTrace"></param>
        public void SendToRemote(string sMethodName, string sMessage,
                                 Dictionary<string, string> vProperties = null,
                                 bool fAddStackTrace = false)
        {
            // Always tagged with the method name at Info level, so it is gated by LogLevel like
            // tagged Info.
            Dispatch(LogLevel.Info, sMethodName, sMessage);
        }

        public bool IsWebLogEnabled
        {
            get
            {
                var t = this.GetTarget<WebLogTarget>();
                // Reports false when no web target is registered, even if the persisted setting is
                // true.
                return t?.Enabled ?? false;
            }
            set
            {
                var t = this.GetTarget<WebLogTarget>();
                if (t != null) t.Enabled = value;
                // The setting is persisted even without a web target, so it applies in a later
                // session that has one.
                AppBase.Singleton.Settings.SetBoolValue(ISWEBLOGENABLED_SETTINGSNAME, value);
            }
        }

        public bool WebLogSynchronous
        {
            get => this.GetTarget<WebLogTarget>()?.Synchronous ?? false;
            set
            {
                var t = this.GetTarget<WebLogTarget>();
                // Not persisted; reverts to the target's default in each new session.
                if (t != null) t.Synchronous = value;
            }
        }

        public string WebLogProduct
        {
            get => this.GetTarget<WebLogTarget>()?.Product ?? "";
            set
            {
                var t = this.GetTarget<WebLogTarget>();
                // Null is stored as an empty string so the target never holds a null product.
                if (t != null) t.Product = value ?? "";
            }
        }

        // -------- internal dispatch -----------------------------------

        private void Dispatch(LogLevel level, string tag, string message)
        {
            foreach (var t in _targets)
            {
                t.Send(level, tag, message);
            }
            // The event fires after all targets, so a throwing target stops the event for that
            // message.
            OnLogEvent(new LogEventArgs(tag ?? "", message, level));
        }

        public event EventHandler<LogEventArgs> LogEvent;
        /// <summary>
        /// Handlers run synchronously on the logging thread.
        /// </summary>
        protected virtual void OnLogEvent(LogEventArgs e) => LogEvent?.Invoke(this, e);
    }

    public class LogEventArgs : EventArgs
    {
        public LogLevel Level { get; protected set; }
        public string Message { get; protected set; }
        public string Tag { get; protected set; }

        public LogEventArgs(string message, LogLevel level = LogLevel.Log)
        {
            Message = message;
            Level = level;
            Tag = "";
        }

        public LogEventArgs(string tag, string message, LogLevel level = LogLevel.Log)
        {
            Message = message;
            Level = level;
            Tag = tag;
        }

        /// <summary>
        /// String representation for debugging.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string s = "[" + Level.ToString() + "] ";
            if (!string.IsNullOrEmpty(Tag)) s += Tag + ": ";
            s += Message;
            return s;
        }
    }
}

// Stand-in for the maker's framework core (xEngine.Framework): parameter dictionaries, log levels and the logger.
using System;
using System.Collections.Generic;
using System.IO;
using xEngine.Framework.Log;

namespace xEngine.Framework
{
    public enum LL
    {
        Error,
        Info,
        Debug1,
        Debug4
    }

    public class xParamDictionary : Dictionary<String, String>
    {
        /// <summary>The value when present and not empty, else the default.</summary>
        public String ParamString(String key_, String default_)
        {
            String val;
            return TryGetValue(key_, out val) && !String.IsNullOrEmpty(val) ? val : default_;
        }

        /// <summary>The value, or the default when missing, as a Boolean.</summary>
        public Boolean ParamBool(String key_, String default_)
        {
            String val;
            return Convert.ToBoolean(TryGetValue(key_, out val) ? val : default_);
        }

        /// <summary>The log level named by the value, ignoring case; Info when missing or unknown.</summary>
        public LL GetLogLevel(String key_)
        {
            LL level;
            return Enum.TryParse(ParamString(key_, String.Empty), true, out level) && Enum.IsDefined(typeof(LL), level) ? level : LL.Info;
        }

        public xParamDictionary Clone()
        {
            var copy = new xParamDictionary();
            foreach (KeyValuePair<String, String> kvp in this)
                copy.Add(kvp.Key, kvp.Value);
            return copy;
        }
    }

    public class xGenericParamDictionary : Dictionary<String, Object>
    {
    }

    public static class DateTimeExtensions
    {
        public static String ToMySqlDateTimeString(this DateTime dt_)
        {
            return dt_.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    public interface IProvideLoggerContext
    {
        String CallerName { get; }
        String LogDirectory { get; }
        LL MaxLogLevel { get; }
    }

    /// <summary>
    /// Writes each message within the context's MaxLogLevel to the console, to
    /// CommonApplicationData/LogDirectory/CallerName.log and to the callback.
    /// </summary>
    public class Logger
    {
        private static readonly Object s_sync = new Object();
        private readonly IProvideLoggerContext m_context;
        private readonly MessageLoggedHandler m_callback;
        private readonly String m_logFile;

        public Logger(IProvideLoggerContext context_, MessageLoggedHandler callback_ = null)
        {
            m_context = context_;
            m_callback = callback_;
            String dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), context_.LogDirectory);
            Directory.CreateDirectory(dir);
            m_logFile = Path.Combine(dir, context_.CallerName + ".log");
        }

        public void Error(String message_) { write(LL.Error, message_); }
        public void Info(String message_) { write(LL.Info, message_); }
        public void Debug1(String message_) { write(LL.Debug1, message_); }
        public void Debug4(String message_) { write(LL.Debug4, message_); }

        private void write(LL level_, String message_)
        {
            if (level_ > m_context.MaxLogLevel)
                return;

            String line = DateTime.Now.ToMySqlDateTimeString() + " [" + level_ + "] " + message_;
            lock (s_sync)
            {
                Console.WriteLine(line);
                using (var fs = new FileStream(m_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(fs))
                {
                    sw.WriteLine(line);
                }
                if (m_callback != null)
                    m_callback(level_, line);
            }
        }
    }
}

namespace xEngine.Framework.Log
{
    public delegate void MessageLoggedHandler(LL level_, String message_);
}

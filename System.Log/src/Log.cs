/*
 * Forwards every logging call to LogSys while holding one shared lock, so calls made through this
 * class from different threads reach LogSys one at a time. The MethodBase overloads prefix the
 * message with the declaring type and method name before forwarding. Version reads version
 * attributes from the assembly that holds this class and reports them as an info message.
 */
using System;
using System.IO;

namespace System
{
    /// <summary>
    /// Implements static methods for logging through LogSys.
    /// Various methods for exceptions and printing messages are provided.
    /// </summary>
    public static class Log
    {

        #region Public Static Methods
        /// <summary>
        /// Output the given exception.
        /// </summary>
        /// <param name="ex"></param>
        public static void Exception(Exception ex)
        {
            // Held for the whole call, so this exception is written without interleaving with
            // other messages sent through this class.
            lock (SYNC)
            {
                LogSys.LogException(ex);
            }
        }
        #endregion

        public static void Version()
        {
            lock (SYNC)
            {
                // Get file version attribute.
                string file = string.Empty;
                // GetExecutingAssembly returns the assembly containing this Log class, not the
                // caller's assembly, so these are the logging library's own versions.
                object[] fileAttrs = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
                // Without an AssemblyFileVersionAttribute the file part of the message stays blank
                // rather than failing.
                if (fileAttrs.Length != 0)
                    {
                    file = ((System.Reflection.AssemblyFileVersionAttribute)fileAttrs[0]).Version;
                    }

                // Get version attribute.
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                LogSys.LogInfo("File version {0}, assembly version {1}", file, version);
            }
        }

        /// <summary>
        /// Output a formatted informational message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Info(string format, params object[] args)
        {
            lock (SYNC)
            {
                LogSys.LogInfo(format, args);
            }
        }

        /// <summary>
        /// Output a formatted warning message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Warning(string format, params object[] args)
        {
            lock (SYNC)
            {
            LogSys.LogWarning(format, args);
        }
    }

        /// <summary>
        /// Output a formatted error message.
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void Error(string format, params object[] args)
        {
            lock (SYNC)
            {
            LogSys.LogError(format, args);
        }
        }

        #region New

        /// <summary>
        /// The single lock object shared by all methods here; being readonly, every caller locks
        /// the same instance.
        /// </summary>
        private static readonly object SYNC = new object();

        public static void SetThreadName(string format, params object[] args)
        {
            lock (SYNC)
            {
            LogSys.SetThreadName(format, args);
        }
        }

        public static void Info(System.Reflection.MethodBase mi, string format, params object[] args)
        {
            lock (SYNC)
            {
            // The caller's format is inserted as a plain argument, so its placeholders survive:
            // format "Read {0} bytes" in Foo.Bar.Load becomes "Foo.Bar.Load: Read {0} bytes",
            // which LogSys then fills from args.
            LogSys.LogInfo(string.Format("{0}.{1}: {2}",mi.DeclaringType, mi.Name, format), args);
        }
        }

        public static void Warning(System.Reflection.MethodBase mi, string format, params object[] args)
        {
            lock (SYNC)
            {
            LogSys.LogWarning(string.Format("{0}.{1}: {2}", mi.DeclaringType, mi.Name, format), args);
        }
        }

        public static void Error(System.Reflection.MethodBase mi, string format, params object[] args)
        {
            lock (SYNC)
            {
            LogSys.LogError(string.Format("{0}.{1}: {2}", mi.DeclaringType, mi.Name, format), args);
        }
        }

        public static void Exception(System.Reflection.MethodBase mi, Exception ex)
        {
            lock (SYNC)
            {
            // Passes "Type.Method" as a context string alongside the exception instead of building
            // a format string.
            LogSys.LogException(string.Format("{0}.{1}", mi.DeclaringType, mi.Name), ex);
        }
        }
        #endregion

    }
}

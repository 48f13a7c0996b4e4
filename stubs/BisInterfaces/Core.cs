// Stand-in for the larger system's core assemblies: the logger and the tracers the library writes
// to. The logger always writes to the standard error; a tracer only when the environment variable
// named by its ActivationRegistryKey is set (there is no registry here).
using System;

namespace BisBase.Core
{
    public class WcfTracer
    {
        public static WcfTracer Instance { get; } = new WcfTracer();

        public string OutputRoot { get; set; }

        public string FileName { get; set; }

        public string ActivationRegistryKey { get; set; }

        public bool IsActivated
        {
            get { return ActivationRegistryKey != null && !String.IsNullOrEmpty(Environment.GetEnvironmentVariable(ActivationRegistryKey)); }
        }

        public void TraceInputWithComputer(string computer, string format, params object[] args)
        {
            TraceWithComputer(computer, "<- " + format, args);
        }

        public void TraceOutputWithComputer(string computer, string format, params object[] args)
        {
            TraceWithComputer(computer, "-> " + format, args);
        }

        public void TraceWithComputer(string computer, string format, params object[] args)
        {
            if (IsActivated)
                Bis.Core.BisLogger.Write("TRACE", computer + " " + format, args);
        }
    }
}

namespace Bis.Core
{
    public class BisLogger
    {
        public static BisLogger Instance { get; } = new BisLogger();

        public void WriteError(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void WriteWarning(string format, params object[] args)
        {
            Write("WARNING", format, args);
        }

        public void WriteNormal(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        internal static void Write(string level, string format, object[] args)
        {
            string text = (args == null || args.Length == 0) ? format : String.Format(format, args);
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }

    /// <summary>
    /// Traces the processing of remote alarm messages; activated by the environment variable LogAlarmMessages.
    /// </summary>
    public class AlarmMessagesTracer
    {
        public static AlarmMessagesTracer Instance { get; } = new AlarmMessagesTracer();

        public string ActivationRegistryKey { get; set; } = "LogAlarmMessages";

        /// <summary>
        /// Appends a named argument to an argument list (null to start one).
        /// </summary>
        public static string AddArg(string args, string name, object value)
        {
            return (args == null ? String.Empty : args + ", ") + name + ": " + value;
        }

        public void WriteRemoteAMProcessing(string fromComputer, string toComputer, string user, string component, string action, string args)
        {
            Write("processing", fromComputer ?? toComputer, component, action, args);
        }

        public void WriteRemoteAMCallback(string fromComputer, string toComputer, string user, string component, string action, string args)
        {
            Write("callback", fromComputer ?? toComputer, component, action, args);
        }

        private void Write(string kind, string computer, string component, string action, string args)
        {
            if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable(ActivationRegistryKey)))
                BisLogger.Write("AM", "{0} {1} {2} {3}: {4}", new object[] { computer, kind, component, action, args });
        }
    }
}

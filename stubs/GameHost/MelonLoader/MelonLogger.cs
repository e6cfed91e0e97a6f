// Stand-in for MelonLoader's log: lines go to the console.
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public static void Msg(object message) => Write(null, "", message);
        public static void Warning(object message) => Write(null, "[WARNING] ", message);
        public static void Error(object message) => Write(null, "[ERROR] ", message);

        private static readonly object Gate = new();
        /// <summary>
        /// Writes to the console only, while MelonLoader also keeps these lines in its log file.
        /// </summary>
        private static void Write(string source, string level, object message)
        {
            lock (Gate) Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {(source == null ? "" : "[" + source + "] ")}{level}{message}");
        }

        public class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(object message) => Write(_name, "", message);
            public void Warning(object message) => Write(_name, "[WARNING] ", message);
            public void Error(object message) => Write(_name, "[ERROR] ", message);
        }
    }
}

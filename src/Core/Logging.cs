using System;

namespace Ion.Core
{
    /// <summary>
    /// Writes to the console. WriteLine always writes; the other calls write only at or above the
    /// minimum level.
    /// </summary>
    class Logging
    {
        private LogType minimumLevel;

        public Logging(LogType _minimumLevel)
        {
            minimumLevel = _minimumLevel;
        }

        public void WriteLine(string text) { Console.WriteLine(text); }

        public void WriteDebug(string text) { Write(LogType.Debug, text); }

        public void WriteInformation(string text) { Write(LogType.Information, text); }

        public void WriteError(string text) { Write(LogType.Error, text); }

        private void Write(LogType type, string text)
        {
            if (type >= minimumLevel)
                Console.WriteLine("[" + type + "] " + text);
        }
    }
}

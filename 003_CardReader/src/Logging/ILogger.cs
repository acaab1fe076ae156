/*
 * Logger contract with replaceable settings, line writing from a string or from a settings object,
 * and exception logging whose level defaults to None.
 */
using System;

using CardReader.Settings;

namespace CardReader.Logging
{
    public interface ILogger
    {
        Settings_Logger Settings { get; set; }

	    void WriteLine(string LineToWrite);
        void WriteLine(Settings_LoggerToWrite ToWrite);
        void WriteError(Exception ex, DebugLevel LevelfromMessage = DebugLevel.None);
    }
}

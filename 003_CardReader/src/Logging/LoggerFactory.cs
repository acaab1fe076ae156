/*
 * Creates a CSV logger, gives it the passed settings and then sets their FileName to the Filename
 * argument, empty by default.
 */
namespace CardReader.Logging
{
    public static class LoggerFactory
    {
        public static ILogger GetLogger(Settings_Logger settings, string Filename = "")
        {
            ILogger logger = new LoggerCSV();
            logger.Settings = settings;
            logger.Settings.FileName = Filename;
            return logger;
        }
    }
}

using System.IO;
using System.Linq;
using CardReader.Application;
using CardReader.Files;
using CardReader.Logging;
using CardReader.Reflection;
using CardReader.Settings;
using Xunit;

namespace CardReader.Tests
{
    public class SettingsAndLoggingTests
    {
        private static readonly string IniFile = Path.Combine("secure", "application.ini");

        [Fact]
        public void ApplicationIniIsReadIntoReaderSettingAndSavedBackUnchanged()
        {
            string dir = WorkDir.Enter(IniFile);
            string[] original = File.ReadAllLines(Path.Combine(dir, IniFile));

            Application_Values_CardReader.Initialize(true);
            CardReaderSettings settings = Application_Values_CardReader.ReaderSetting;

            Assert.Equal("LOADER01", settings.ID_Settings.ID);
            Assert.Equal(70m, settings.CardSettings.MaxLoadingAmount);
            Assert.Equal(Settings_Output.Beeplocation.None, settings.DisplaySettings.BeepLocation);
            Assert.Equal("Neue Gueltigkeit:", settings.ReceiptSettings.ReceiptTextNewValidTo);
            Assert.Equal("Aktion:", settings.ReceiptSettings.ReceiptTextStart);
            Assert.Equal("Alter Saldo von:", settings.ReceiptSettings.ReceiptTextOldBalance);
            Assert.Equal(DebugLevel.Min, settings.LoggerSettings.DebugLevel);
            Assert.Equal("LegicSM4200", settings.ReaderSettings.Type);
            Assert.False(settings.MemoryHandling.DeleteMemory);
            Assert.Equal(DataBaseSettingCollection.DataBaseCustomer.Standard, settings.DBSettings.DbSetting);
            Assert.Equal("LOADER01", settings.DBSettings.GetSetting(DataBaseSettingCollection.AvailableConnections.Local).LoaderID);

            // Saving every section and writing the file must give back the original lines exactly.
            SettingFileBase file = Application_Values_CardReader.SettingsFile;
            file.SaveSettings(settings.ID_Settings);
            file.SaveSettings(settings.CardSettings);
            file.SaveSettings(settings.ReceiptSettings);
            file.SaveSettings(settings.DisplaySettings);
            file.SaveSettings(settings.LoggerSettings);
            file.SaveSettings(settings.ReaderSettings);
            file.SaveSettings(settings.MemoryHandling);
            file.Save();
            Assert.Equal(original, File.ReadAllLines(Path.Combine(dir, IniFile)));
        }

        /// <summary>
        /// A key that begins a longer one ("beep", "beeplocation") is set on its own line, and a
        /// file named without a folder is saved in the working directory.
        /// </summary>
        [Fact]
        public void SetValueLeavesLongerKeysAndSaveTakesABareFileName()
        {
            WorkDir.Enter();
            // "beeplocation" begins with "beep". [beeper] holds only a commented ";beeptime" line,
            // so "beep" is new there.
            File.WriteAllLines("display.ini", new[] { "[LCDLogic]", "beeplocation=2", "beep=0", "[beeper]", ";beeptime=600" });
            // A bare file name has an empty directory part, yet Save must still write to the
            // working directory.
            SettingFileBase file = new SettingFileBase("display.ini");

            file.setValue("LCDLogic", "beep", "1", true);
            file.setValue("beeper", "beep", "600", true);
            Assert.True(file.Save());

            // The new key goes right after its section header, and an empty line is added before
            // the next section.
            Assert.Equal(new[] { "[LCDLogic]", "beeplocation=2", "beep=1", "", "[beeper]", "beep=600", ";beeptime=600" }, File.ReadAllLines("display.ini"));
        }

        [Theory]
        [InlineData("customer=siemens", DataBaseSettingCollection.DataBaseCustomer.siemens)]
        [InlineData("customer=Unbekannt", DataBaseSettingCollection.DataBaseCustomer.Standard)]
        public void CustomerTextSelectsTheDataBaseCustomer(string line, DataBaseSettingCollection.DataBaseCustomer expected)
        {
            string dir = WorkDir.Enter(IniFile);
            string path = Path.Combine(dir, IniFile);
            // The ini holds an empty "customer=" line. Text matching no customer falls back to
            // Standard.
            File.WriteAllLines(path, File.ReadAllLines(path).Select(l => l == "customer=" ? line : l));

            Application_Values_CardReader.Initialize(true);

            Assert.Equal(expected, Application_Values_CardReader.ReaderSetting.DBSettings.DbSetting);
        }

        [Fact]
        public void LoggerReaderWritesItsCsvUnderLog()
        {
            string dir = WorkDir.Enter(IniFile);
            // The logger is static and is cleared so that one made by an earlier test is not
            // reused.
            Logger_Reader.Logger = null;

            Logger_Reader.WriteEntry("InitReader", "gestartet", DebugLevel.Min);
            // debuglevel=0 in the ini: a Debug entry is left out
            Logger_Reader.WriteEntry("Kommunikation", "0x04", DebugLevel.Debug);

            // The search covers subfolders of log. Exactly one line is expected, because the Debug
            // entry is dropped; the part before ";InitReader" varies.
            string[] files = Directory.GetFiles(Path.Combine(dir, "log"), "*_CardReader.csv", SearchOption.AllDirectories);
            string line = Assert.Single(File.ReadAllLines(Assert.Single(files)));
            Assert.EndsWith(";InitReader;gestartet", line);
        }
    }
}

using System.IO;
using CardReader.Files;
using Xunit;

namespace CardReader.Tests
{
    public class SettingFileRulesTests
    {
        /// <summary>
        /// When one ka_sperr file changes, the blacklist is read again from all of them, so the
        /// locks of the others stay; one that cannot be read is logged and left out.
        /// </summary>
        [Fact]
        public void BlacklistKeepsTheLocksOfTheOtherFilesWhenOneChangesOrCannotBeRead()
        {
            WorkDir.Enter();
            Directory.CreateDirectory("ka_sperr");
            File.CreateSymbolicLink(Path.Combine("ka_sperr", "ka_sperr_0.txt"), "deleted.txt");
            File.WriteAllText(Path.Combine("ka_sperr", "ka_sperr_1.txt"), "3004,12,1,100,7\n");
            File.WriteAllText(Path.Combine("ka_sperr", "ka_sperr_2.txt"), "3004,13,0,100,7\n");
            LockingHelper helper = new LockingHelper("ka_sperr");

            File.AppendAllText(Path.Combine("ka_sperr", "ka_sperr_2.txt"), "3004,13,1,100,7\n");

            Assert.True(LoaderTests.WatcherRead(() => helper.IsCardLocked("100-7-13") && helper.IsCardLocked("100-7-12")));
        }
    }
}

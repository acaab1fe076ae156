// Stands in for the PC/SC reader hardware behind pcsc-sharp: one virtual reader whose name is the
// appSettings value "pcscreader". Its card is the file named by "pcsccard" (relative to the working
// directory): the card is in the reader while that file exists, so moving the file away takes the
// card out and moving it back puts it in again, while the program runs.
using System.Configuration;
using System.IO;

namespace PCSC
{
    internal static class VirtualReader
    {
        internal static string Name
        {
            get { return ConfigurationManager.AppSettings["pcscreader"] ?? ""; }
        }

        internal static string CardFile
        {
            get { return Path.GetFullPath(ConfigurationManager.AppSettings["pcsccard"] ?? "signaturecard.pem"); }
        }

        internal static bool Exists(string readername)
        {
            return Name.Length > 0 && readername == Name;
        }

        internal static bool CardPresent
        {
            get { return File.Exists(CardFile); }
        }
    }
}

// The card-reader library's example: what a host does with it. It loads the settings, connects
// the SM4200 reader on the serial port given (or [reader] port of secure/application.ini), reads
// the card and books a balance, printing the reader's answers. Without a licence file the reader
// answers from its error state.
using System;
using CardReader.Application;
using CardReader.COMInterop;

namespace CardReaderExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Application_Values_CardReader.Initialize();
            string port = args.Length > 0 ? args[0] : Application_Values_CardReader.ReaderSetting.ReaderSettings.Port;

            DravotorReader reader = new DravotorReader();
            reader.InitReader("LegicSM4200", port, true);
            Console.WriteLine("InitReader(LegicSM4200, " + port + "): DeviceStatus " + reader.DeviceStatus + ", StatusText \"" + reader.StatusText + "\"");
            Console.WriteLine("ReadCard: \"" + reader.ReadCard() + "\"");
            Console.WriteLine("GetCardID: \"" + reader.GetCardID() + "\"");
            Console.WriteLine("SetBalance(12.34): " + reader.SetBalance(12.34));
            Console.WriteLine("DeviceStatus " + reader.DeviceStatus + ", StatusText \"" + reader.StatusText + "\"");
            reader.Disconnect();
        }
    }
}

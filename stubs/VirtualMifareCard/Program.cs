// Stand-in for a Mifare Classic 1K card in an ACS ACR122 reader, run by hand next to pcscd.
// Usage: VirtualMifareCard <vpcd port> <card file>
// The card goes into the reader at start. Lines on standard input: "remove" takes it away,
// "insert" puts it back, "quit" (or the end of input) ends the program.
using System;

namespace VirtualMifareCard
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: VirtualMifareCard <vpcd port> <card file>");
                return 2;
            }
            MifareCard card = new MifareCard(args[1]);
            using (VpcdCard reader = new VpcdCard(card, int.Parse(args[0])))
            {
                reader.Insert();
                Console.WriteLine("card " + Convert.ToHexString(card.Uid) + " inserted");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    switch (line.Trim())
                    {
                        case "remove":
                            reader.Remove();
                            Console.WriteLine("card removed");
                            break;
                        case "insert":
                            reader.Insert();
                            Console.WriteLine("card inserted");
                            break;
                        default:
                            Console.WriteLine("insert, remove or quit");
                            break;
                    }
                }
            }
            return 0;
        }
    }
}

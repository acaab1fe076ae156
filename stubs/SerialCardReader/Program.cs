// Stand-in for a Legic SM4200/SM4500 card reader on a serial port (115200 8N1), with one card in
// its field. It opens a pseudo-terminal, links its slave side at the path given as the first
// argument (the port for InitReader) and answers the frames that CardReader's SM4200_AppduHelper
// and SM4500_AppduHelper build: application state, identification blocks (GETIDB: the stamps of
// the Legic definitions), transponder search and select, Legic segment search, read, write and
// CRC create/check, Mifare Classic authentication, block read and write, and the LED/beep frames.
//   dotnet SerialCardReader.dll <port link> [--type legic|mifare] [--uid HEX] [--blank]
//     [--layout NAME] [--field NAME=HEX]... [--block N=HEX]... [--keya HEX] [--keyb HEX]
//     [--definitions DIR] [--without-stamp HEX]... [--presence FILE] [--verbose]
//     [--xam STAMP]...
// Standard input takes one command a line: "out" takes the card away, "in" puts it back,
// "uid HEX" puts another card of the same make-up with that UID on the reader, "dump" prints the
// card's memory. With --presence the card is in the field only while that file exists. A Legic
// card given --xam carries a master token for that stamp (SM4500 master-token frames, ReaderCoding.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SerialCardReader
{
    public static class Program
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int when, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SerialCardReader <port link> [--type legic|mifare] [--uid HEX] [--blank] [--layout NAME] [--field NAME=HEX]... [--block N=HEX]... [--keya HEX] [--keyb HEX] [--definitions DIR] [--without-stamp HEX]... [--presence FILE] [--verbose]");
                return 2;
            }
            string link = Path.GetFullPath(args[0]);
            Options options = new Options();
            for (int i = 1; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--type": options.Legic = value == "legic"; i++; break;
                    case "--uid": options.Uid = Hex(value); i++; break;
                    case "--blank": options.Blank = true; break;
                    case "--layout": options.Layout = value; i++; break;
                    case "--field": options.Fields.Add(value); i++; break;
                    case "--block": options.Blocks.Add(value); i++; break;
                    case "--keya": options.KeyA = Hex(value); i++; break;
                    case "--keyb": options.KeyB = Hex(value); i++; break;
                    case "--definitions": options.Definitions = value; i++; break;
                    case "--without-stamp": options.WithoutStamps.Add(value.ToUpperInvariant()); i++; break;
                    case "--presence": options.PresenceFile = Path.GetFullPath(value); i++; break;
                    case "--xam": options.Xams.Add(Hex(value)); i++; break;
                    case "--verbose": options.Verbose = true; break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }

            Card card = Card.Create(options);
            Reader reader = new Reader(card, Card.SamStamps(options), options.PresenceFile);
            reader.Xams = options.Xams;

            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                Console.Error.WriteLine("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
                return 1;
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(master));
            // Holding the slave open keeps the terminal alive while the library closes and opens
            // the port; raw mode keeps it from echoing the replies back.
            int slaveFd = open(slave, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slaveFd, termios);
            cfmakeraw(termios);
            tcsetattr(slaveFd, 0, termios);

            File.Delete(link);
            File.CreateSymbolicLink(link, slave);
            PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => File.Delete(link));
            PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => File.Delete(link));
            Console.WriteLine($"{(card.Legic ? "Legic" : "Mifare Classic")} card {Card.ToHex(card.Uid)} on the reader at {link} ({slave})");

            Thread commands = new Thread(() => ReadCommands(reader, card)) { IsBackground = true };
            commands.Start();

            byte[] frame;
            while ((frame = ReadFrame(master)) != null)
            {
                byte[] reply;
                lock (card)
                {
                    reply = reader.Answer(frame);
                }
                if (options.Verbose)
                {
                    Console.Error.WriteLine("> " + Card.ToHex(frame) + Environment.NewLine + "< " + Card.ToHex(reply));
                }
                write(master, reply, reply.Length);
            }
            GC.KeepAlive(term);
            GC.KeepAlive(interrupt);
            return 0;
        }

        private static void ReadCommands(Reader reader, Card card)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                lock (card)
                {
                    switch (words[0])
                    {
                        case "out": reader.InField = false; break;
                        case "in": reader.InField = true; break;
                        case "uid": card.SetUid(Hex(words[1])); reader.InField = true; break;
                        case "dump": Console.Write(card.Dump()); break;
                        default: Console.WriteLine("commands: out, in, uid HEX, dump"); continue;
                    }
                }
                Console.WriteLine("ok " + words[0]);
            }
        }

        /// <summary>
        /// One request: byte 0 gives the number of bytes that follow.
        /// </summary>
        private static byte[] ReadFrame(int fd)
        {
            byte[] length = new byte[1];
            if (read(fd, length, 1) != 1)
            {
                return null;
            }
            byte[] frame = new byte[length[0] + 1];
            frame[0] = length[0];
            for (int got = 1; got < frame.Length;)
            {
                byte[] chunk = new byte[frame.Length - got];
                nint n = read(fd, chunk, chunk.Length);
                if (n <= 0)
                {
                    return null;
                }
                Array.Copy(chunk, 0, frame, got, (int)n);
                got += (int)n;
            }
            return frame;
        }

        internal static byte[] Hex(string text)
        {
            return Convert.FromHexString(text.Replace(" ", "").Replace("-", ""));
        }
    }

    internal class Options
    {
        public bool Legic = true;
        public byte[] Uid;
        public bool Blank;
        public string Layout;
        public List<string> Fields = new List<string>();
        public List<string> Blocks = new List<string>();
        public byte[] KeyA;
        public byte[] KeyB;
        public string Definitions = AppContext.BaseDirectory;
        public List<string> WithoutStamps = new List<string>();
        public string PresenceFile;
        public bool Verbose;
        public List<byte[]> Xams = new List<byte[]>();
    }
}

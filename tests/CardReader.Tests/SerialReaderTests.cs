using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using CardReader.Device;
using CardReader.Helper;
using CardReader.Reader.Legic;
using Xunit;

namespace CardReader.Tests
{
    /// <summary>
    /// An SM4200 reader on a pseudo-terminal: the test holds the master side and answers the
    /// frames the reader sends as the reader device would.
    /// </summary>
    public class SerialReaderTests
    {
        private const int O_RDWR = 2;
        /// <summary>
        /// Linux flag values. O_NOCTTY keeps the pty from becoming the test process's controlling
        /// terminal.
        /// </summary>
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
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// CRC of the SM4200 frames (CRC-16/MCRF4XX), high byte first.
        /// </summary>
        private static byte[] WithCrc(params byte[] frame)
        {
            // Initial value 0xFFFF, reflected polynomial 0x8408, no final XOR.
            ushort crc = 0xFFFF;
            for (int i = 0; i < frame.Length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
                }
            }
            byte[] result = new byte[frame.Length + 2];
            frame.CopyTo(result, 0);
            // High byte first, unlike the usual low-first order of this CRC.
            result[frame.Length] = (byte)(crc >> 8);
            result[frame.Length + 1] = (byte)crc;
            return result;
        }

        /// <summary>
        /// The first byte counts the bytes after it, CRC included, so a length byte of 4 yields a
        /// 5-byte frame. Returns null once reads fail, which happens after the master is closed.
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
            // A pty read can return fewer bytes than asked for, so reading repeats until the frame
            // is full.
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

        /// <summary>
        /// Status 0 yields three cards and all three frames. Status 1 makes the reader stop after
        /// the first frame, with no cards.
        /// </summary>
        [Theory]
        [InlineData(0, 3, 3)]
        [InlineData(1, 0, 1)]
        public void InitializeDeviceSendsSm4200FramesAndParsesReplies(byte stateStatus, int availableCards, int framesSent)
        {
            WorkDir.Enter();
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            // Path of the slave side; the reader opens it as its serial port.
            string port = Marshal.PtrToStringAnsi(ptsname(master));

            List<byte[]> received = new List<byte[]>();
            Thread device = new Thread(() =>
            {
                byte[] frame;
                while ((frame = ReadFrame(master)) != null)
                {
                    lock (received)
                    {
                        received.Add(frame);
                    }
                    // APPL_STATE: [len][cmd][status][data length][state]; GETIDB comes back raw,
                    // byte 5 holds the card flags
                    byte[] reply = frame[1] == 0x00
                        ? WithCrc(6, 0x00, stateStatus, 0x01, 0x00)
                        : WithCrc(10, 0x0A, 0x00, 0x05, frame[2], 0x01, 0x00, 0x00, 0x00);
                    write(master, reply, reply.Length);
                }
            });
            // A background thread blocked in read cannot keep the test process alive.
            device.IsBackground = true;
            device.Start();

            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = port });
            try
            {
                reader.InitializeDevice();
            }
            finally
            {
                reader.DisposeDevice();
                // Closing the master makes the device thread's read fail, ending its loop.
                close(master);
            }

            Assert.Equal(availableCards, reader.AvailableCards);
            byte[][] expected =
            {
                new byte[] { 0x04, 0x00, 0x00, 0x5A, 0x52 },
                new byte[] { 0x04, 0x0A, 0x00, 0xA7, 0x22 },
                new byte[] { 0x04, 0x0A, 0x1F, 0x4F, 0x54 }
            };
            lock (received)
            {
                // The slice keeps only the first framesSent expected frames.
                Assert.Equal(expected[..framesSent], received);
            }
        }

        /// <summary>
        /// A reply that begins late and comes in two parts is read whole; after a reply longer than
        /// the reader's buffer (256 bytes) the next commands get their own replies.
        /// </summary>
        [Fact]
        public void SlowRepliesInPartsAndAnOversizedReplyLeaveTheLaterRepliesIntact()
        {
            WorkDir.Enter();
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            string port = Marshal.PtrToStringAnsi(ptsname(master));

            // The reply count goes into the last data byte, so replies to identical commands still
            // differ.
            int exchange = 0;
            bool oversized = false;
            byte[] lastReply = null;
            Thread device = new Thread(() =>
            {
                byte[] frame;
                while ((frame = ReadFrame(master)) != null)
                {
                    // the replies of InitializeDeviceSpecs, numbered in their last data byte
                    byte[] reply = frame[1] == 0x00
                        ? WithCrc(6, 0x00, 0x00, 0x01, (byte)exchange)
                        : WithCrc(10, 0x0A, 0x00, 0x05, frame[2], 0x01, 0x00, 0x00, (byte)exchange);
                    // The flag is consumed by one reply. That reply is replaced by 256 bytes whose
                    // length byte 0xFF claims 255 more bytes.
                    if (Volatile.Read(ref oversized))
                    {
                        Volatile.Write(ref oversized, false);
                        reply = new byte[256];
                        reply[0] = 0xFF;
                    }
                    // Volatile because the test thread compares against this after the exchange.
                    Volatile.Write(ref lastReply, reply);
                    // Only the first reply is split. The 3-byte head arrives after a second, and
                    // the rest arrives 300 ms later.
                    if (exchange++ == 0)
                    {
                        // the first reply begins after a second, its data 300 ms after its head
                        Thread.Sleep(1000);
                        write(master, reply, 3);
                        Thread.Sleep(300);
                        write(master, reply[3..], reply.Length - 3);
                    }
                    else
                    {
                        write(master, reply, reply.Length);
                    }
                }
            });
            device.IsBackground = true;
            device.Start();

            SM4200_SerielPort reader = new SM4200_SerielPort(new DeviceSettings { Port = port });
            try
            {
                reader.InitializeDevice();
                Assert.Equal(3, reader.AvailableCards);

                // The next reply is the oversized one. The second InitializeDevice call shows the
                // reader is not still reading its leftover bytes.
                Volatile.Write(ref oversized, true);
                reader.InitializeDevice();
                reader.InitializeDevice();
                // The reader's _Response must equal the last reply written, not bytes of an
                // earlier one.
                Assert.Equal(Volatile.Read(ref lastReply), (byte[])Steps.Field(reader, "_Response"));
            }
            finally
            {
                reader.DisposeDevice();
                close(master);
            }
        }

        /// <summary>
        /// Threads of one group take turns through ThreadPoolManager, as the serial ports do: at
        /// the same time each adds itself to the waiting list, finds itself there and leaves it.
        /// </summary>
        [Fact]
        public void ThreadsOfOneGroupWaitAndResumeAtTheSameTime()
        {
            // Eight threads, each doing 20000 add/check/remove rounds on one group's waiting list.
            // A lost update would show as notWaiting or as leftover ids.
            const int group = 4711;
            List<Exception> errors = new List<Exception>();
            int notWaiting = 0;
            Thread[] threads = new Thread[8];
            for (int t = 0; t < threads.Length; t++)
            {
                threads[t] = new Thread(() =>
                {
                    try
                    {
                        int id = ThreadPoolManager.AddThreadMember(new ThreadMemberInfo { ThreadGroup = group, Initialized = 1 });
                        for (int i = 0; i < 20000; i++)
                        {
                            ThreadPoolManager.AddThreadWaiting(id);
                            if (!ThreadPoolManager.ThreadIsWaiting(id))
                            {
                                Interlocked.Increment(ref notWaiting);
                            }
                            ThreadPoolManager.RemoveWaitingThread(id);
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are collected, because one left unhandled on a thread would
                        // end the test process instead of failing the test.
                        lock (errors)
                        {
                            errors.Add(e);
                        }
                    }
                });
                threads[t].Start();
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            Assert.Empty(errors);
            Assert.Equal(0, notWaiting);
            // Every thread removed itself, so the group's list must end up empty.
            Assert.Empty(ThreadPoolManager._WaitingThreads[group]);
        }
    }
}

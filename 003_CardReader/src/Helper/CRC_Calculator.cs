/*
 * Computes checksums over byte arrays in one of two modes chosen at construction: an XOR byte
 * (LRC8) or a 16-bit CRC computed four bits at a time. Both start from the given start value. The
 * protected variants feed protectAR through the same steps before the buffer. Any other mode
 * returns null.
 */
using System;

using CardReader.Device;
using CardReader.Card;
using CardReader.Extenstions;
using CardReader.Logging;

namespace CardReader.Helper
{
    public class CRC_Calculator
    {
        private CRCPolynom _type;
        private uint _StartWert = 0x00;
        public CRC_Calculator(CRCPolynom type, uint StartWert = 0)
        {
            _type = type;
            _StartWert = StartWert;
        }

        public byte[] GetCrc(byte[] buffer, uint Length = 0)
        {
            switch (_type)
            {
                case CRCPolynom.CRC16_16_12_5_1:
                    return GetCRC16(buffer, Length);
                case CRCPolynom.LRC8:
                    return GetLrc8(buffer, Length);
            }

            return null;
        }

        public byte[] GetProtectedCRC(byte[] buffer, byte[] protectAR, uint Length = 0)
        {
            switch (_type)
            {
                case CRCPolynom.CRC16_16_12_5_1:
                    return GetProtectedCRC16(buffer, protectAR, Length);
                case CRCPolynom.LRC8:
                    return GetProtectedLrc8(buffer, protectAR, Length);
            }

            return null;
        }

        /// <summary>
        /// XORs the start value with each byte of buffer, so start 0 and {0x12, 0x34} give {0x26}.
        /// </summary>
        protected byte[] GetLrc8(byte[] buffer, uint Length = 0)
        {
            byte result = (byte)_StartWert;

            foreach (byte item in buffer)
            {
                result = (byte)(result ^ item);
            }

            return new byte[] { result };
        }



        /// <summary>
        /// The same XOR with protectAR's bytes included first; the order of XOR steps does not
        /// change the result.
        /// </summary>
        protected byte[] GetProtectedLrc8(byte[] buffer, byte[] protectAR, uint Length = 0)
        {
            byte result = (byte)_StartWert;
            foreach (byte item in protectAR)
            {
                result = (byte)(result ^ item);
            }
            foreach (byte item in buffer)
            {
                result = (byte)(result ^ item);
            }
            return new byte[] { result };
        }

        protected byte[] GetCRC16(byte[] buffer, uint Length = 0)
        {
            byte[] result = new byte[2];

            // A Length of 0 means the whole buffer.
            if (Length == 0)
            {
                Length = (uint)buffer.Length;
            }

            uint crc = Calc_CRC(buffer, Length);
            uint crch = crc >> 8;
            crc &= 0xff;
            uint[] CRC = { crc, crch };

            // CRC = 16Bit binär 
            result[1] = (byte)crch;
            result[0] = (byte)crc;

            return result;
        }

        /// <summary>
        /// Starts from the start value, runs all of protectAR, then runs buffer up to Length.
        /// </summary>
        protected byte[] GetProtectedCRC16(byte[] buffer, byte[] protectAR, uint Length = 0)
        {
            byte[] result = new byte[2];

            try
            {
                uint crc = _StartWert;

                if (protectAR.Length != 0)
                {
                    for (int i = 0; i < protectAR.Length; i++)
                    {
                        crc = Calc_CRC_main(crc, protectAR[i]);
                    }
                }

                if (buffer.Length != 0)
                {
                    for (int i = 0; i < Length; i++)
                    {
                        crc = Calc_CRC_main(crc, buffer[i]);
                    }
                }

                uint crch = crc >> 8;
                crc &= 0xff;
                uint[] CRC = { crc, crch };

                // The CRC is stored high byte first here, so 0x1189 gives {0x11, 0x89}.
                result[0] = (byte)crch;
                result[1] = (byte)crc;
            }
            catch (Exception)
            {
            }
            // If a loop throws, for example when Length runs past the end of buffer, the caught
            // exception leaves this as {0, 0}.
            return result;
        }

        protected uint Calc_CRC(byte[] buffer, uint len)
        {
            uint crc;

            crc = _StartWert;
            // An empty buffer returns the start value unchanged.
            if (buffer.Length != 0)
            {
                for (int i = 0; i < len; i++)
                {
                    crc = Calc_CRC_main(crc, buffer[i]);

                }
            }
            return crc;
        }

        protected uint Calc_CRC_main(uint crc, uint ch)
        {
            uint h;

            // Processes ch's low nibble, then its high nibble. With crc 0 and ch 0x01, the first
            // step gives 0x1081 and the second gives 0x108 ^ 0x1081 = 0x1189. A 16-bit input stays
            // below 0x10000, since 15 * 0x1081 = 0xF78F.
            h = (crc ^ ch) & 0x0f;
            crc = (crc >> 4) ^ (h * 0x1081);
            h = (crc ^ (ch >> 4)) & 0x0f;
            crc = (crc >> 4) ^ (h * 0x1081);
            return crc;
        }

        public enum CRCPolynom
        {
            None,
            CRC16_16_12_5_1,
            LRC8
        }

        public enum CRCTypes
        {
            _8BIT,
            _16BIT
        }
    }
}

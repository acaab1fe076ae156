/*
 * Reads key data after BinaryHelper.SetMode(2) selects pccmdata.bin and writes it into a Mifare
 * Classic memory model. Lines come in groups of six, each headed by Index=n. Index 0 adds a root
 * access block. A positive n updates sector n's access block and the access settings of its first
 * three blocks. Index -1 sets the extended UID flags that UIDMode exposes.
 */
using System;
using System.Collections.Generic;

using System.Globalization;

using CardReader.CardContent;
using CardReader.Logging;
using CardReader.Files;

namespace CardReader.Helper
{
    public class BinaryPCCKeys : BinaryReaderBase
    {
        #region Atrribute

        /// <summary>
        /// Four switches, all false until an Index=-1 group sets them.
        /// </summary>
        public class ErweiterteUIDS
        {
            public bool Aktiv = false;
            public bool Logging = false;
            public bool UseUID = false;
            public bool UseCGID = false;
            public ErweiterteUIDS()
            {
            }
        }

        private ErweiterteUIDS _erweiterteUIDs = new ErweiterteUIDS();


        #endregion Atrribute

        #region Construction / Destruction

        public BinaryPCCKeys()
            : base()
        {
            
        }

        #endregion Construction / Destruction

        /// <summary>
        /// Returns the current instance; SetKeys replaces it on each Index=-1 group, so a reference
        /// taken earlier keeps the old values.
        /// </summary>
        public ErweiterteUIDS UIDMode
        {
            get
            {
                return _erweiterteUIDs;
            }            
        }
        #region Private Methods
        /// <summary>
        /// Takes the text after the first '=' (the whole line if there is none), drops spaces and
        /// decodes hex pairs, so "KeyA=A1 B2" gives {0xA1, 0xB2}. A pair that is not hex leaves 0
        /// in its slot, and an odd digit count makes the last Substring throw.
        /// </summary>
        private byte[] GetKey(string keyval)
        {
            string KeyHexNum = keyval.Substring(keyval.IndexOf("=") + 1, keyval.Length - (keyval.IndexOf("=") + 1));
            KeyHexNum = KeyHexNum.Replace(" ", "");
            byte[] returnArray = new byte[KeyHexNum.Length / 2];
            for (int s = 0; s < KeyHexNum.Length; s += 2)
            {
                byte nKeyByte;
                if (byte.TryParse(KeyHexNum.Substring(s, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nKeyByte))
                {
                    returnArray[s / 2] = nKeyByte;
                }
            }
            return returnArray;
        }
        #endregion Private Methods

        #region Public Methods
        public void SetKeys(CardMemoryBaseMifare_Classic mem)
        {
        
            BinaryHelper.SetMode(2);
            string[] keydata = StaticFun.ReadProperty(); 
            
            mem.RootKeys = new List<Mifare_ClassicSectorAccessBlocks>();
            // Steps six lines at a time; a short final group reads past keydata and throws to the
            // caller.
            for (int index = 0; index < keydata.Length; index += 6)
            {
                int blocknumber = 0;
                // An unparsable index also yields 0 and is handled as a root block.
                int.TryParse(keydata[index].Replace("Index=", ""), out blocknumber);

                if (blocknumber == 0)
                {
                    Mifare_ClassicSectorAccessBlocks newRootAccessblock = new Mifare_ClassicSectorAccessBlocks();
                    newRootAccessblock.KeyA = GetKey(keydata[index + 1]);
                    newRootAccessblock.KeyB = GetKey(keydata[index + 2]);
                    newRootAccessblock.AccessConditions = GetKey(keydata[index + 5]);
                    // Trailer layout: KeyA in bytes 0-5, access bytes from offset 6, and KeyB in
                    // bytes 10-15.
                    newRootAccessblock.TrailerBlock_Settings_PCMC = new byte[16];
                    Array.Copy(newRootAccessblock.KeyA, 0, newRootAccessblock.TrailerBlock_Settings_PCMC, 0, 6);
                    Array.Copy(newRootAccessblock.AccessConditions, 0, newRootAccessblock.TrailerBlock_Settings_PCMC, 6, newRootAccessblock.AccessConditions.Length);
                    Array.Copy(newRootAccessblock.KeyB, 0, newRootAccessblock.TrailerBlock_Settings_PCMC, 10, 6);
                    mem.RootKeys.Add(newRootAccessblock);
                }
                else if (blocknumber > 0)
                {
                    // Sectors that are not already in _accessBlocks are skipped without notice.
                    if (mem._accessBlocks.ContainsKey(blocknumber))
                    {
                        mem._accessBlocks[blocknumber].KeyA = GetKey(keydata[index + 1]);
                        mem._accessBlocks[blocknumber].KeyB = GetKey(keydata[index + 2]);
                        // Only the key bytes are replaced; the access bytes of the existing
                        // trailer stay as they are.
                        Array.Copy(mem._accessBlocks[blocknumber].KeyA, 0, mem._accessBlocks[blocknumber].TrailerBlock_Settings_PCMC, 0, 6);
                        Array.Copy(mem._accessBlocks[blocknumber].KeyB, 0, mem._accessBlocks[blocknumber].TrailerBlock_Settings_PCMC, 10, 6);
                        mem._accessBlocks[blocknumber].ResetKeyA = GetKey(keydata[index + 3]);
                        mem._accessBlocks[blocknumber].ResetKeyB = GetKey(keydata[index + 4]);
                        mem._accessBlocks[blocknumber].ResetAC = GetKey(keydata[index + 5]);

                        // Covers the first three blocks of the sector, so blocknumber 2 gives
                        // blocks 8, 9 and 10; each block that is present takes its access rules
                        // from the updated trailer.
                        for (int indexSector = 0; indexSector < 3; indexSector++)
                        {
                            int BileIndex = (blocknumber << 2) + indexSector;

                            if (mem._CardBlocks.ContainsKey(BileIndex))
                                mem._CardBlocks[BileIndex].SetAccessFromTrailerBlock(mem._accessBlocks[blocknumber].TrailerBlock_Settings_PCMC);
                        }
                    }
                }
                else if (blocknumber == -1)
                {                    
                    // Index values below -1 match no branch and are ignored.
                    _erweiterteUIDs = new ErweiterteUIDS();

                    bool uidsval = false;
                    string UIDSAktiv = GetKeys(keydata[index + 1]);
                    bool.TryParse(UIDSAktiv, out uidsval);

                    _erweiterteUIDs.Aktiv = uidsval;

                    UIDSAktiv = GetKeys(keydata[index + 2]);
                    bool.TryParse(UIDSAktiv, out uidsval);
                    _erweiterteUIDs.Logging = uidsval;
                    
                    UIDSAktiv = GetKeys(keydata[index + 3]);
                    bool.TryParse(UIDSAktiv, out uidsval);
                    _erweiterteUIDs.UseUID = uidsval;

                    UIDSAktiv = GetKeys(keydata[index + 4]);
                    bool.TryParse(UIDSAktiv, out uidsval);
                    _erweiterteUIDs.UseCGID = uidsval;                        
                }
            }
        }

        /// <summary>
        /// Returns the text after the first '=', with spaces kept.
        /// </summary>
        private string GetKeys(string keyval)
        {
            string HexNum = keyval.Substring(keyval.IndexOf("=") + 1, keyval.Length - (keyval.IndexOf("=") + 1));
            return HexNum;
        }
        #endregion Public Methods

        #region Public Overrides
        /// <summary>
        /// Always empty; this reader exposes its data only through SetKeys and UIDMode.
        /// </summary>
        public override string GetPropertie(string PropertieName)
        {
            return string.Empty;
        }
        #endregion Public Overrides
    }
}

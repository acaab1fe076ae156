/*
 * Stores a list of strings in an encrypted file under the "secure" directory and reads them back.
 * Each string is TripleDES-encrypted with one of two built-in key/IV pairs chosen by Version and
 * written as uppercase hex. An encrypted separator follows it, and the record is appended through
 * a BinaryWriter. Both crypto methods work only when their second argument equals the access
 * string assembled from the single-character fields. Project and CFNWE pick the file name, and
 * ReadProperty splits the file at separators and decrypts each piece.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using System.Data;
using System.IO.Ports;

namespace CardReader.Files
{
	public static class StaticFun
	{
		static readonly byte[] _key = { 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B,
			0x1C, 0x1D, 0x1E, 0x1F, 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27 };
		static readonly byte[] _iv = { 0x50, 0x51, 0x52, 0x53, 0x54, 0x55, 0x56, 0x57 };

		static readonly byte[] wkey = {  0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37,
			0x38, 0x39, 0x3A, 0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x45,
			0x46, 0x47};
		static readonly byte[] wiv = { 0x60, 0x61, 0x62, 0x63, 0x64, 0x65, 0x66, 0x67 };

		/// <summary>
		/// Version 2 selects the second key and IV, and any other value selects the first pair.
		/// Both are read on every call, so the Version used for writing must match the one used for
		/// reading.
		/// </summary>
		static byte[] key { get { byte[] ret = _key;  if (Version == 2) ret = wkey; return ret; } }
		static byte[] iv { get { byte[] ret = _iv; if (Version == 2) ret = wiv; return ret; } }

		public static int Version = 0;

		static string[] _properties = null;

		static readonly string _t = "g";
		static readonly string _k = "s";
		static readonly string _wo = "a";
		static readonly string _wa = "y";
		static readonly string _N = "O";
		static readonly string _kx = "S";
		static readonly string _e = "M";
		static readonly string _a = "Z";
		static readonly string _w = "N";
		static readonly string _R = "E";
		static readonly string _kE = "I";
		static readonly string _n = "h";
		static readonly string _x = "m";


		public enum InvertedKeys
		{
			Cash,
			User
		}

		static string _Filename = null;
		static string _CommonFilename = null;

		static string _Filepath = "secure";
		static string _DateiName = "daten";
		static string _Endung = ".bin";
		static string _FallBack = "daten.bin";

		/// <summary>
		/// The separator is the hex encryption of a fixed text and is recomputed on every access.
		/// It follows Version like the data does.
		/// </summary>
		static string _cryptedTrenner { get { return StringVerschluesseln(_t + _N + _n + _N + _e + _R, _kexar); } }
		static string _kexar { get { return _k + _kE + _x + _N + _w + _kx + _wo + _wa + _a; } }

		/// <summary>
		/// Null or empty values are ignored. A value "A" gives "daten_A.bin", and a common name
		/// "cfg.bin" set earlier through CFNWE becomes "cfg_A.bin". Names without exactly one dot
		/// stay unchanged, so CFNWE must be set before Project for the suffix to be added.
		/// </summary>
		public static string Project { set { if (value != string.Empty && value != null) { _Filename = _DateiName + "_" + value + _Endung; if (_CommonFilename != null) { string[] list = _CommonFilename.Split('.'); if (list.Length == 2) _CommonFilename = list[0] + "_" + value + "." + list[1]; } } } }
		public static string CFNWE { set { _CommonFilename = value; } }

		public static string StringVerschluesseln(string input, string Accessable)
		{
			// Without the matching access string the input comes back unchanged. Null or empty
			// input gives "".
			if (Accessable != _kexar) return input;

			if (input == string.Empty || input == null) return "";

			try
			{
				MemoryStream msEncrypt = new MemoryStream();
				CryptoStream csEncrypt = new CryptoStream(msEncrypt, new TripleDESCryptoServiceProvider().CreateEncryptor(key, iv), CryptoStreamMode.Write);
				byte[] buf2 = new ASCIIEncoding().GetBytes(input);
				csEncrypt.Write(buf2, 0, buf2.Length);
				csEncrypt.FlushFinalBlock();
				// The ciphertext is padded to the 8-byte block size, and each byte becomes two hex
				// digits. A 5-character input therefore yields 8 bytes and 16 characters.
				byte[] chiffretext = msEncrypt.ToArray();
				csEncrypt.Close();
				msEncrypt.Close();
				string efz = string.Empty;
				foreach (var x in chiffretext)
					efz += x.ToString("X2");
				return efz;
			}
			catch (CryptographicException e)
			{
				Console.WriteLine(string.Format(CultureInfo.CurrentCulture, "Fehler beim Verschlüsseln: {0}", e.Message));
			}
			// Null is returned only after a CryptographicException.
			return null;
		}

		public static string StringEntschluesseln(string cryptetstring, string Accessable)
		{
			if (Accessable != _kexar) return cryptetstring;

			// Every two hex digits become one byte, so 16 characters give 8 bytes.
			byte[] crypted = new byte[cryptetstring.Length / 2];
			for (int i = 0; i < cryptetstring.Length; i += 2)
				crypted[i / 2] = Convert.ToByte(cryptetstring.Substring(i, 2), 16);

			return StringEntschluesseln(crypted, Accessable);

		}

		static string StringEntschluesseln(byte[] data, string Accessable)
		{
			if (Accessable != _kexar) return "";

			try
			{
				MemoryStream msDecrypt = new MemoryStream(data);
				CryptoStream csDecrypt = new CryptoStream(msDecrypt, new TripleDESCryptoServiceProvider().CreateDecryptor(key, iv), CryptoStreamMode.Read);

				// The buffer is sized to the ciphertext, so the bytes freed by removed padding
				// stay zero. They are turned into spaces and trimmed away.
				byte[] buffer = new byte[data.Length];
				csDecrypt.Read(buffer, 0, buffer.Length);

				return new ASCIIEncoding().GetString(buffer).Replace('\0', ' ').Trim();

			}
			catch (CryptographicException e)
			{
				Console.WriteLine(string.Format(CultureInfo.CurrentCulture, "Fehler beim Entschlüsseln: {0}", e.Message));
			}
			return null;

		}

		/// <summary>
		/// The stream is positioned at the end, so every call appends one record.
		/// BinaryWriter.Write(string) puts a length prefix before the text.
		/// </summary>
		static void datei_binaer_schreiben(string towrite)
		{
			if (!Directory.Exists(_Filepath)) Directory.CreateDirectory(_Filepath);

			string filepath = GetFilename(true);
			using (FileStream output = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.Write))
			{
				BinaryWriter writer = new BinaryWriter(output);

				writer.BaseStream.Seek(0, SeekOrigin.End);

				writer.Write(towrite);
				writer.Close();
				output.Close();
			}
		}

		/// <summary>
		/// Deletes the file that reading would resolve to, then appends one record per string. With
		/// no common name and no project file present, the fallback file is deleted and the new
		/// data goes to the project file.
		/// </summary>
		public static void PropertyDateiErzeugen(string[] properties)
		{
			string cryptedrote = string.Empty;
			string filepath = GetFilename();
			if (File.Exists(filepath))
				File.Delete(filepath);

			foreach (var rote in properties)
			{

				cryptedrote = StringVerschluesseln(rote, _kexar);
				datei_binaer_schreiben(cryptedrote + _cryptedTrenner);
			}
		}
		/// <summary>
		/// With no common name and the primary file missing, reading falls back to
		/// secure/daten.bin.
		/// </summary>
		static string GetFilename()
		{
			string filepath = GetFilename(true);

			if (_CommonFilename == null)
				if (!File.Exists(filepath))
					filepath = Path.Combine(_Filepath, _FallBack);

			return filepath;
		}
		/// <summary>
		/// The bool is not read. The common name takes priority, then the project name, then the
		/// fallback.
		/// </summary>
		static string GetFilename(bool fallback)
		{
			if (_CommonFilename == null)
				if (_Filename != null) return Path.Combine(_Filepath, _Filename);
				else return Path.Combine(_Filepath, _FallBack);
			else return Path.Combine(_Filepath, _CommonFilename);
		}

		public static string[] ReadProperty()
		{
			string filepath = GetFilename();
			if (File.Exists(filepath))
			{
				using (FileStream output = new FileStream(filepath, FileMode.OpenOrCreate, FileAccess.Read))
				{
					BinaryReader reader = new BinaryReader(output);

					// At most 9999 characters are read, and the record array is limited to the
					// same count.
					var z = reader.ReadChars(9999);
					string[] s = new string[9999];

					string currentstring = string.Empty;
					int index = 0;
					foreach (var c in z)
					{
						currentstring += c.ToString();
						if (currentstring.Length > _cryptedTrenner.Length)
						{
							// When the accumulated text ends in the separator, it forms one
							// record. Substring(1, …) drops the first character, which is the
							// one-byte length prefix that BinaryWriter writes for records shorter
							// than 128 characters.
							if (currentstring.Substring(currentstring.Length - _cryptedTrenner.Length, _cryptedTrenner.Length) == _cryptedTrenner)
							{
								s[index] = currentstring.Substring(1, currentstring.Length - _cryptedTrenner.Length - 1);
								currentstring = string.Empty;
								index++;
							}
						}
					}

					// The result holds exactly the records found, and trailing text without a
					// separator is discarded.
					_properties = new string[index];
					for (int i = 0; i < index; i++)
						if (s[i] != string.Empty)
						{
							// After decryption, every zero and every space is removed, inner
							// spaces included. Empty record strings are left as null entries.
							_properties[i] = StringEntschluesseln(s[i], _kexar).Replace('\0', ' ').Replace(" ", "");
						}


					output.Close();

					return _properties;
				}
			}
			else
				return new string[0]; ;
		}


		/// <summary>
		/// Pads the result to at least minLength. Two stored values with minLength 5 give five
		/// entries, the last three null.
		/// </summary>
		public static string[] ReadProperty(int minLength)
		{
			string[] properties = ReadProperty();
			string[] _properties = new string[Math.Max(minLength, properties.Length)];

			Array.Copy(properties, _properties, properties.Length);

			return _properties;
		}


	}
}

/*
 * Independent helpers with no shared state: an interface check, a sleep done in small steps, and a
 * file move that numbers the target when it already exists. A receipt counter kept in a file,
 * checks for whether a boxed value counts as set, and a sorted list of serial ports complete the
 * set. IsFilemove builds on Filemove.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO.Ports;

namespace CardReader.Files
{
	public static class StaticStdLib
	{
		public enum SupportedObjectTypes { NULL, Integer, UInterger, Byte }


		/// <summary>
		/// Interfaces match by name and namespace rather than type identity, and the method is true
		/// only when exactly one is found. A null object gives false.
		/// </summary>
		public static bool IsInterfaceImplemented(this object obj, Type interfaceType)
		{
			if (obj != null)
			{
				Type objType = obj.GetType();
				return objType.FindInterfaces(delegate(Type type, object filter)
					{ return type.Name == (filter as Type).Name && type.Namespace == (filter as Type).Namespace; },
					interfaceType).Length == 1;
			}
			return false;
		}

		/// <summary>
		/// Sleeps in 5 ms steps until the total is reached or passed. A value of 12 loops at 0, 5
		/// and 10 and sleeps 15 ms, while zero or negative values do not sleep.
		/// </summary>
		public static void SleepingIntervall(int TimeToSleep)
		{
			int sleepingIntervall = 5;

			for (int i = 0; i < TimeToSleep; i += sleepingIntervall)
				System.Threading.Thread.Sleep(sleepingIntervall);
		}

		public static string Filemove(string SourceFile, string DestFile)
		{
			try
			{
				if (File.Exists(SourceFile))
				{
					if (File.Exists(DestFile))
					{
						string filename = Path.GetFileNameWithoutExtension(DestFile);
						string fileext = Path.GetExtension(DestFile);
						string path = Path.GetDirectoryName(DestFile);
						string[] filenames = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(DestFile)));

						int counter = 1;
						// der Unix Shell Pattern Target würde so aussehen
						// [Dateiname](1)[Dateiextension]

						// das gleiche in Regex, Dateiname und -extension wörtlich; die nächste
						// Nummer folgt auf die höchste vorhandene
						//^[Dateiname][(](\d{1,9})[)][Dateiextension]$

						Regex r = new Regex("^" + Regex.Escape(filename) + @"[(](\d{1,9})[)]" + Regex.Escape(fileext) + "$");

						foreach (var file in filenames)
						{
							Match m = r.Match(Path.GetFileName(file));
							// The counter ends one above the highest existing number. With
							// a(1).txt and a(3).txt present, a move to a.txt goes to a(4).txt.
							if (m.Success && int.Parse(m.Groups[1].Value) >= counter)
								counter = int.Parse(m.Groups[1].Value) + 1;
						}

						DestFile = Path.Combine(path, filename + "(" + counter + ")" + fileext);
					}
					// If the source does not exist, nothing moves and DestFile is returned as
					// passed.
					File.Move(SourceFile, DestFile);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				// nicht verschoben: die Datei liegt noch an ihrem Platz
				DestFile = SourceFile;
			}

			return DestFile;
		}

		/// <summary>
		/// True when the target name was free or the source was missing. A numbered target or a
		/// failed move gives false.
		/// </summary>
		public static bool IsFilemove(string SourceFile, string DestFile)
		{
			string nf = Filemove(SourceFile, DestFile);
			return nf == DestFile;
		}

		/// <summary>
		/// The next number is one more than the last non-empty line of the counter file: a file
		/// holding 41 gives 42. An unparsable line gives 2, and a missing file gives 1. The counter
		/// file is named after InventarNr, or "receiptnr" when it is empty.
		/// </summary>
		public static string GetBelegNr(bool onlyget, string InventarNr)
		{
			int nummer = 1;

			string pathstring = System.IO.Path.Combine("print", "receitp");

			if (!System.IO.Directory.Exists(pathstring))
				System.IO.Directory.CreateDirectory(pathstring);

			string filename = InventarNr == string.Empty?  ("receiptnr") : InventarNr;
			filename += ".dat";

			string tosave = System.IO.Path.Combine(pathstring, filename);
			
			if (System.IO.File.Exists(tosave))
				using (System.IO.StreamReader sr = new System.IO.StreamReader(tosave, System.Text.Encoding.Default))
				{
					while (!sr.EndOfStream)
					{
						string line = sr.ReadLine().TrimEnd();
						if (line != string.Empty)
						{
							if (!int.TryParse(line, out nummer))
								nummer = 1;

							nummer++;
						}
					}
				}

			// Only when onlyget is true is the new number written back, replacing the file's
			// contents.
			if (onlyget)
			{
				using (StreamWriter testData = new StreamWriter(tosave))
				{
					testData.WriteLine(nummer.ToString());
				}
			}
			return nummer.ToString();

		}

		/// <summary>
		/// Value must have exactly the given runtime type. A uint counts as set when non-zero, an
		/// int when above int.MinValue (so 0 counts as set), and a byte when above 0. NULL and
		/// mismatched types give false.
		/// </summary>
		public static bool IsValueSet(SupportedObjectTypes ValueType, object Value)
		{
			if (Value == null) return false;

			switch (ValueType)
			{
				case SupportedObjectTypes.UInterger:
					if (Value.GetType() == typeof(uint))
						if ((uint)Value != 0)
							return true;
					break;
				case SupportedObjectTypes.Integer:
					if (Value.GetType() == typeof(int))
						if ((int)Value > int.MinValue)
							return true;
					break;
				case SupportedObjectTypes.Byte:
					if (Value.GetType() == typeof(byte))
						if ((byte)Value > 0)
							return true;
					break;
				default:
					return false;
			}

			return false;
		}


		public static string[] GetAvailableSerialPorts()
		{
			string[] ports = SerialPort.GetPortNames();

			// Shorter names sort first and equal lengths compare as strings, so COM2 precedes
			// COM10.
			Array.Sort(ports,
				delegate(string user1, string user2)
				{
					if (user1.Length < user2.Length)
					{
						return -1;
					}
					else if (user2.Length < user1.Length)
					{
						return 1;
					}
					else
					{
						return user1.CompareTo(user2);
					}
				});

			return ports;
		}
	}
}

/*
 * Interop types: a field descriptor struct packed to one byte, and enums that number card data
 * items and cash initialisation results.
 */
using System.Runtime.InteropServices;

namespace CardReader.COMInterop
{
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct CardDataFieldInfo 
	{
		public int nID;
		public string szName;
		public int nFieldType;
		public int nLength;
	};

	public enum CARDINFORMATION
	{
		UID = 0,
		USERID = 1,
		BALANCE = 2,
		PROGRESSCOUNTER = 3,
		SHADOWBALANCE = 4
	};

	public enum CASHINITSTATUS
	{
		OK=0,
		OTHERCARD=1,
		NOVIRGINCARD=2
	};
}

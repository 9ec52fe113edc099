using System;
using System.Globalization;

namespace ZenraTo
{
	public class PortsConfig
	{
		public static int PortCount
		{
			get
			{
				return 7;	// A - G
			}
		}

		public static int Size
		{
			get
			{
				return Port.Size * PortCount;
			}
		}

		public Port[] Ports { get; private set; }
		public bool IsValid { get; private set; }

		public PortsConfig( string portCfgStr )
		{
			Ports = new Port[PortCount];
			for ( int i = 0; i < Ports.Length; i++ )
				Ports[i] = new Port();

			// With no string the default ports are kept and count as valid.
			IsValid = true;

			// Null string is okay
			if ( portCfgStr == null )
				return;

			// Empty string is okay (ignore white space)
			portCfgStr = portCfgStr.Trim();
			if ( portCfgStr.Length == 0 )
				return;

			// For non-empty string, we're not valid until we find some stuff:
			IsValid = false;

			// Split into lines (ignore blank lines)
			var strs = portCfgStr.Split( new char[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries );

			// Disallow blank string or only blank lines
			if ( strs == null || strs.Length == 0 )
				return;

			// For each line, we're looking for LATA=9cf0, TRISB=e53c style lines

			string[] equalSplit;
			string portLatName;
			string portLatValStr;
			char portNamePart;
			Port port;
			ushort portLatValue;
			string portLatOperation;
			foreach ( var lineStr in strs )
			{
				// Wee need split at =
				equalSplit = lineStr.Split( '=' );
				if ( equalSplit == null || equalSplit.Length != 2 )
					return;

				// We're looking for LATx=, TRISx=
				// UPPERCASE => Port names are A, B, C, ..., G
				// LAT, TRIS => Available actions are TRIS, LAT
				// =abcd => Up to four hexnumerals (16-bit Hex)
				portLatName = equalSplit[0].Trim().ToUpper();
				portLatValStr = equalSplit[1].Trim();

				if ( portLatName.Length == 0 )
					return;

				// The last character is the port letter and the rest is the operation, e.g.
				// "TRISB" gives port B and operation "TRIS".
				portNamePart = portLatName[portLatName.Length - 1];
				// Error if Port name is not between A and G
				if ( portNamePart < 'A' || portNamePart > 'G' )
					return;

				// A later entry for the same port and operation overwrites the earlier one.
				port = Ports[portNamePart - 'A'];

				// Error if Port value is not a 16-bit hex number
				if ( !UInt16.TryParse( portLatValStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out portLatValue ) )
					return;

				// Given either LAT, or TRIS, set port to value
				portLatOperation = portLatName.Substring( 0, portLatName.Length - 1 );
				if ( portLatOperation == "LAT" )
					port.Lat = portLatValue;
				else if ( portLatOperation == "TRIS" )
					port.Tris = portLatValue;
				else
					// Error if neither operation was LAT or TRIS
					return;
			}

			// If we get here, everything worked!
			IsValid = true;
		}

		public byte[] GetBytes()
		{
			if ( !IsValid )
				return null;

			// Size is 7 ports times 4 bytes, which is 28 bytes.
			var serializedBytes = new byte[Size];

			for ( int i = 0; i < Ports.Length; i++ )
				Ports[i].GetBytes().CopyTo( serializedBytes, Port.Size * i );

			return serializedBytes;
		}

		public class Port
		{
			public static int Size
			{
				get
				{
					return 4;
				}
			}

			public UInt16 Lat { get; set; }
			public UInt16 Tris { get; set; }

			public Port()
			{
				Lat = 0x0000;
				// By default every TRIS bit is set and every LAT bit is clear.
				Tris = 0xFFFF;
			}

			public byte[] GetBytes()
			{
				var portBytes = new byte[Size];

				// Each 16-bit value is written high byte first: Lat 0x9CF0 gives 9C F0.
				portBytes[0] = (byte)( Lat >> 8 );
				portBytes[1] = (byte)Lat;
				portBytes[2] = (byte)( Tris >> 8 );
				portBytes[3] = (byte)Tris;

				return portBytes;
			}
		}
	}
}

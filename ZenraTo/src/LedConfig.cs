using System;
using Cyreza.EllaNor;

namespace ZenraTo
{
	/// <summary>
	/// Type that reads/writes/validates LED config data.
	/// </summary>
	public class LedConfig
	{
		public Version16 BootloaderVersion { get; private set; }
		public char PortName { get; private set; }
		public byte BitNumber { get; private set; }
		public bool Inverted { get; private set; }
		public bool NormallyOn { get; private set; }
		public bool IsValid { get; private set; }
		public int Size
		{
			get
			{
				// Bootloaders before 2.1 take a 3-byte LED entry with one combined flag; 2.1 and
				// later take 4 bytes with separate flags.
				return (BootloaderVersion < new Version16( 2, 1 ) ? 3 : 4);
			}
		}

		/// <summary>
		/// Create a new LED config from a string.
		/// Valid LED config strings have "R" followed by an uppercase letter
		/// and then a hex digit. Optionally LED may be Inverted or NormallyOn,
		/// but not both. If either option is specified, it should appear at at
		/// the beginning of the string.
		/// </summary>
		/// <example>
		/// RC13 -- Port C, Pin 13, Active high, NormallyOff<br/>
		/// #RD11 -- Port D, Pin 11, Active low, NormallyOff<br/>
		/// !RE1 -- Port E, Pin 1, Active high, NormallyOn<br/>
		/// #!RB15 -- Port B, Pin 15, Active Low, NormallyOn<br/>
		/// </example>
		/// <param name="pinStr">A LED config string.</param>
		/// <param name="bootloaderVersion">Bootloader version.</param>
		public LedConfig( string pinStr, Version16 bootloaderVersion )
		{
			var inv = false;
			var nrm = false;

			BootloaderVersion = bootloaderVersion;

			if ( pinStr == null )
				return;

			// Ignore white space
			pinStr = pinStr.Trim();

			// Need at least 3 chars
			if ( pinStr.Length < 3 )
				return;

			// Only the first three characters can hold the prefixes and the 'R', so "#!R" is the
			// longest allowed lead-in before the port.
			for ( int i = 0; i < 3; i++ )
			{
				switch ( pinStr[i] )
				{

					case '#':
						// A repeated prefix, such as "##", makes the string invalid.
						if ( inv )
							return;
						Inverted = true;
						inv = true;
						break;

					case '!':
						if ( nrm )
							return;
						NormallyOn = true;
						nrm = true;
						break;

					case 'R':
					case 'r':
						// We only support ports 'A'..'G' (so far)
						if ( pinStr.Length < ( i + 3 ) || pinStr.Length > ( i + 4 ) )
							return;

						PortName = Char.ToUpper( pinStr[i + 1] );
						if ( PortName < 'A' || PortName > 'G' )
							return;

						byte pin;
						if ( !Byte.TryParse( pinStr.Substring( i + 2 ), out pin ) )
							return;

						BitNumber = pin;

						// The parse is decimal, so "RC13" is pin 13; pins above 15 are rejected. A
						// byte is never below 0.
						if ( BitNumber < 0 || BitNumber > 15 )
							return;

						IsValid = true;
						return;

					default:
						return;
				}
			}
		}

		/// <summary>
		/// Gets the initializer bytes for LED config.
		/// </summary>
		/// <returns></returns>
		public byte[] GetBytes()
		{
			if ( !IsValid )
				return null;

			var ledArea = new byte[Size];
			ledArea[0] = (byte)PortName;
			ledArea[1] = BitNumber;
			if ( Size == 3 )
				ledArea[2] = (byte)( ( ( Inverted && NormallyOn == false ) || ( Inverted == false && NormallyOn ) ) ? 1 : 0 );
			else
			{
				ledArea[2] = (byte)( Inverted ? 1 : 0 );
				ledArea[3] = (byte)( NormallyOn ? 1 : 0 );
			}
			return ledArea;
		}
	}
}

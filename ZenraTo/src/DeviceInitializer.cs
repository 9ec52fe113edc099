/*
 * Holds a device's setup record, checks every field, and packs the record into the fixed-layout
 * byte array that InitDeviceCommand sends. IsValid combines the private per-field checks. GetBytes
 * returns null unless IsValid passes. The bootloader version given to the constructor decides the
 * LED slot size and whether a ports config is appended. GenerateRandomKeys or GenerateBlankKeys
 * fill AccessKey and FeatureKeys, but the AES key, the IV and the other fields must be set by the
 * caller before the record is valid.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Cyreza.EllaNor;

namespace ZenraTo
{
	/// <summary>
	/// Object used by InitializeDevice operation.
	/// </summary>
	public class DeviceInitializer
	{
		/// <summary>
		/// Both lengths are fixed slot widths in the serialized record; shorter strings leave
		/// trailing zeros and longer ones fail validation.
		/// </summary>
		public const int DeviceNameMaxLength = 32;
		public const int SerialNumberMaxLength = 8;
		/// <summary>
		/// Validity and serialization require exactly this many feature keys, and
		/// GenerateRandomKeys also uses it as the byte length of each random key.
		/// </summary>
		public const int FeatureCount = 16;

		/// <summary>
		/// Null is allowed for either LED: it passes validation, and its slot in GetBytes stays
		/// zero.
		/// </summary>
		public LedConfig TxLed;
		public LedConfig RxLed;

		/// <summary>
		/// Set only by the constructor; from 2.1 on, LED slots are 4 bytes and the ports config is
		/// appended.
		/// </summary>
		public Version16 BootloaderVersion { get; private set; }
		public UInt16 ID { get; set; }
		public Version16 HwRevision { get; set; }
		public DeviceDateTime InitDateTime { get; set; }
		public String DeviceName { get; set; }
		public String SerialNumber { get; set; }
		public Int128 AccessKey { get; set; }
		public Int128 AesKey { get; set; }
		public Int128 AesIv { get; set; }
		public List<Int128> FeatureKeys { get; set; }
		public PortsConfig PortsConfig { get; set; }

		public DeviceInitializer( Version16 bootloaderVersion )
		{
			BootloaderVersion = bootloaderVersion;
		}

		public bool IsValid
		{
			get
			{
				return IDIsValid &&
					HwRevisionIsValid &&
					InitDateTimeIsValid &&
					TxLedIsValid &&
					RxLedIsValid &&
					DeviceNameIsValid &&
					SerialNumberIsValid &&
					AccessKeyIsValid &&
					AesKeyIsValid &&
					AesIvIsValid &&
					FeatureKeysAreValid &&
					PortsConfigIsValid;
			}
		}

		public byte[] GetBytes()
		{
			// A caller that skips IsValid gets null here instead of an exception.
			if ( !IsValid )
				return null;

			// This LedConfig is built from a null string only to read its Size, which depends on
			// the bootloader version alone: 3 before 2.1, 4 from 2.1.
			int ledSize = new LedConfig( null, BootloaderVersion ).Size;
			// Example for bootloader 2.0: 8 + 3 + 3 + 32 + 8 = 54 bytes plus nineteen Int128
			// blocks (access key, AES key, IV and 16 feature keys); for 2.1 it is 56 plus the
			// blocks, plus 7 × 4 = 28 ports bytes.
			int initDataSize =
				8 +	// Device ID + HW Revision + Date/Time
				ledSize +	// TX LED
				ledSize +	// RX LED
				DeviceNameMaxLength +	// Device Name
				SerialNumberMaxLength +	// Serial Number
				Int128.ByteCount +	// Access Key
				Int128.ByteCount +	// AES Key
				Int128.ByteCount +	// AES IV
				Int128.ByteCount * FeatureCount;	// Feature Keys
			if ( BootloaderVersion >= new Version16( 2, 1 ) )
				// b'11: sizeof(port_cfg_t) * 7
				initDataSize += PortsConfig.Size;

			// The new array starts zero-filled, which pads short strings and null LED slots. ID is
			// written big-endian, so 0x1234 gives 0x12 then 0x34.
			var initData = new byte[initDataSize];

			// Device ID
			initData[0] = (byte)( ID >> 8 );
			initData[1] = (byte)( ID & 0xFF );
			// HW Revision
			initData[2] = HwRevision.Major;
			initData[3] = HwRevision.Minor;
			//  initDate
			int intOffset = 4;
			// The date is 4 bytes at offset 4, right after ID and revision: the time_t form, which
			// GetBytes gives for bootloaders before 2.10.
			InitDateTime.GetBytes( new Version16( 2, 0 ) ).CopyTo( initData, intOffset );
			intOffset += 4;
			// tx_led and rx_led
			if ( TxLed != null )
				TxLed.GetBytes().CopyTo( initData, intOffset );
			// The offset advances even for a null LED, so every later field keeps its fixed
			// position.
			intOffset += ledSize;
			if ( RxLed != null )
				RxLed.GetBytes().CopyTo( initData, intOffset );
			intOffset += ledSize;
			// device_name
			System.Text.Encoding.ASCII.GetBytes( DeviceName ).CopyTo( initData, intOffset );
			intOffset += DeviceNameMaxLength;
			// serial_number
			System.Text.Encoding.ASCII.GetBytes( SerialNumber ).CopyTo( initData, intOffset );
			intOffset += SerialNumberMaxLength;
			// access_key
			AccessKey.GetBytes().CopyTo( initData, intOffset );
			intOffset += Int128.ByteCount;
			// key
			AesKey.GetBytes().CopyTo( initData, intOffset );
			intOffset += Int128.ByteCount;
			// iv
			AesIv.GetBytes().CopyTo( initData, intOffset );
			intOffset += Int128.ByteCount;
			// feature_keys
			for ( int i = 0; i < FeatureCount; i++ )
			{
				// Indexing up to FeatureCount relies on FeatureKeysAreValid, checked through
				// IsValid, having confirmed the exact count.
				FeatureKeys[i].GetBytes().CopyTo( initData, intOffset );
				intOffset += Int128.ByteCount;
			}
			// ports config
			if ( BootloaderVersion >= new Version16( 2, 1 ) )
				PortsConfig.GetBytes().CopyTo( initData, intOffset );
			return initData;
		}

		public void GenerateRandomKeys()
		{
			// Each key is 16 bytes from a cryptographic random generator; AesKey and AesIv are
			// left unchanged.
			var rnd = new RNGCryptoServiceProvider();

			var bytes = new byte[FeatureCount];
			rnd.GetBytes( bytes );
			AccessKey = new Int128( bytes );

			FeatureKeys = new List<Int128>( FeatureCount );
			for ( int i = 0; i < FeatureCount; i++ )
			{
				bytes = new byte[FeatureCount];
				rnd.GetBytes( bytes );
				FeatureKeys.Add( new Int128( bytes ) );
			}
		}

		public void GenerateBlankKeys()
		{
			var blankBytes = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

			AccessKey = new Int128( blankBytes );

			FeatureKeys = new List<Int128>( FeatureCount );
			for ( int i = 0; i < FeatureCount; i++ )
				FeatureKeys.Add( new Int128( (byte[])blankBytes.Clone() ) );
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			// Invalid fields are shown as placeholders rather than skipped, so every label always
			// appears; ID prints as four hex digits in invariant culture.
			sb.Append( "ID: " + ( IDIsValid ? String.Format( System.Globalization.CultureInfo.InvariantCulture, "{0:X4}", ID ) : "[invalid]" ) + Environment.NewLine );
			sb.Append( "HW Revision: " + ( HwRevisionIsValid ? HwRevision.ToString() : "[invalid]" ) + Environment.NewLine );
			sb.Append( "Init Date/Time: " + InitDateTime.ToString() + ( InitDateTimeIsValid ? "" : " (invalid)" ) + Environment.NewLine );
			sb.Append( "Device Name: " + ( DeviceNameIsValid ? DeviceName : "[invalid]" ) + Environment.NewLine );
			sb.Append( "Serial Number: " + ( SerialNumberIsValid ? SerialNumber : "[invalid]" ) + Environment.NewLine );
			sb.Append( "Access Key: " + ( AccessKeyIsValid ? ( AccessKey.ToString() ) : "[invalid]" ) + Environment.NewLine );
			sb.Append( "AES Key: " + ( AesKeyIsValid ? ( AesKey.ToString() ) : "[invalid]" ) + Environment.NewLine );
			sb.Append( "AES IV: " + ( AesIvIsValid ? ( AesIv.ToString() ) : "[invalid]" ) + Environment.NewLine );
			sb.Append( "Feature Keys" + ( FeatureKeysAreValid ? "" : " (invalid)" ) + ":" );
			// FeatureKeys can be null until a key generator runs, so the entries are listed only
			// when present, each with its index.
			if ( FeatureKeys != null )
			{
				for ( int i = 0; i < FeatureKeys.Count; i++ )
					sb.Append( Environment.NewLine + "  " + i + ": " + ( FeatureKeys[i].IsValid ? FeatureKeys[i].ToString() : "[invalid]" ) );
			}
			sb.Append( Environment.NewLine );
			sb.Append( "Ports Config: " );

			return sb.ToString();
		}

		private bool IDIsValid
		{
			get
			{
				// Both 0 and 0xFFFF are rejected; every value between them passes.
				return ( ID > 0 && ID < 0xFFFF );
			}
		}

		private bool HwRevisionIsValid
		{
			get
			{
				// The packed revision follows the same rule as ID: 0 and 0xFFFF fail.
				return ( HwRevision.Packed > 0 && HwRevision.Packed < 0xFFFF );
			}
		}

		private bool InitDateTimeIsValid
		{
			get
			{
				return InitDateTime.IsValid;
			}
		}

		private bool TxLedIsValid
		{
			get
			{
				return ( TxLed == null || TxLed.IsValid );
			}
		}

		private bool RxLedIsValid
		{
			get
			{
				return ( RxLed == null || RxLed.IsValid );
			}
		}

		private bool DeviceNameIsValid
		{
			get
			{
				// Null or empty names fail; 1 to 32 characters pass.
				return ( DeviceName != null && DeviceName.Length > 0 && !( DeviceName.Length > DeviceNameMaxLength ) );
			}
		}

		private bool SerialNumberIsValid
		{
			get
			{
				return ( SerialNumber != null && SerialNumber.Length > 0 && !( SerialNumber.Length > SerialNumberMaxLength ) );
			}
		}

		private bool AccessKeyIsValid
		{
			get
			{
				return ( AccessKey != null && AccessKey.IsValid );
			}
		}

		private bool AesKeyIsValid
		{
			get
			{
				return ( AesKey != null && AesKey.IsValid );
			}
		}

		private bool AesIvIsValid
		{
			get
			{
				return ( AesIv != null && AesIv.IsValid );
			}
		}

		private bool FeatureKeysAreValid
		{
			get
			{
				// A wrong count fails before any key is checked, so 15 valid keys still fail.
				if ( FeatureKeys == null || FeatureKeys.Count != FeatureCount )
					return false;
				foreach ( Int128 ki in FeatureKeys )
				{
					if ( !ki.IsValid )
						return false;
				}
				return true;
			}
		}

		private bool PortsConfigIsValid
		{
			get
			{
				// Bootloaders before 2.1 have no ports config in their record.
				return ( BootloaderVersion < new Version16( 2, 1 ) || ( PortsConfig != null && PortsConfig.IsValid ) );
			}
		}
	}

}

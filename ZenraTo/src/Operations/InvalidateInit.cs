/*
 * Runs the InvalidateInit exchange. StartOperation checks the connection and the key, then sends
 * an InvalidateInitCommand. HandleResponse turns the reply into success or an error. The key can
 * come from the constructor or from the DeviceKey setter, but it must be valid before the
 * operation starts.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo.Operations
{
	sealed class InvalidateInit : Operation
	{
		public InvalidateInit( Comm comm ) : base( comm ) { }

		public InvalidateInit( Comm comm, Int128 deviceKey )
			: base( comm )
		{
			DeviceKey = deviceKey;
		}

		public Int128 DeviceKey { get; set; }

		protected override void StartOperation()
		{
			if ( !Comm.IsOpen )
				throw new InvalidOperationException( "Device is not connected." );

			if ( DeviceKey == null || !DeviceKey.IsValid )
				throw new InvalidOperationException( "DeviceKey is not valid." );

			BeginSendCommand( new InvalidateInitCommand( DeviceKey ), CommandProcessingTime.InvalidateInit );
		}

		protected override bool HandleResponse( DeviceResponse response )
		{
			// Base might handle ack
			if ( base.HandleResponse( response ) ) return true;

			Command command = response.Command;

			// A reply carrying any other command ends the operation as unexpected.
			if ( command != Command.InvalidateInit )
			{
				OperationFinishedUnexpectedResponseError( command );
				return true;
			}

			if ( response.IsNack )
			{
				OperationFinished( OperationErrorType.Operation, response.GetErrorCode() );
				return true;
			}

			// If we get here, then InvalidateInit request succeeded!
			OperationSuccess();

			return true;
		}
	}
}

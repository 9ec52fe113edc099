using System;

namespace ZenraTo.Operations
{
	sealed class InitializeDevice : Operation
	{
		public InitializeDevice( Comm comm ) : base( comm ) { }

		public InitializeDevice( Comm comm, DeviceInitializer initData )
			: base( comm )
		{
			InitData = initData;
		}

		public DeviceInitializer InitData { get; set; }

		protected override void StartOperation()
		{
			if ( !Comm.IsOpen )
				throw new InvalidOperationException( "Device is not connected." );

			// GetBytes returns null for invalid data, so validity is checked before building the
			// command.
			if ( InitData == null || !InitData.IsValid )
				throw new InvalidOperationException( "InitData is not valid." );

			// The processing time here is longer than InvalidateInit's, since this command carries
			// the full setup record.
			BeginSendCommand( new InitDeviceCommand( InitData ), CommandProcessingTime.InitDevice );
		}

		override protected bool HandleResponse( DeviceResponse response )
		{
			// Base might handle ack
			if ( base.HandleResponse( response ) ) return true;

			Command command = response.Command;

			// Only an InitDevice reply completes this operation; any other command ends it as
			// unexpected.
			if ( command != Command.InitDevice )
			{
				OperationFinishedUnexpectedResponseError( command );
				return true;
			}

			// A NACK means the device rejected the record; its error code is passed on as the
			// failure.
			if ( response.IsNack )
			{
				OperationFinished( OperationErrorType.Operation, response.GetErrorCode() );
				return true;
			}

			// If we get here, then InitDevice request succeeded!
			OperationSuccess();

			return true;
		}

	}

}

/*
 * Sends a DeviceInitializer's serialized record as the InitDevice command payload.
 */
namespace ZenraTo
{
	class InitDeviceCommand : DeviceCommand
	{
		public InitDeviceCommand( DeviceInitializer initData )
			: base( Command.InitDevice )
		{
			Data = initData.GetBytes();
		}
	}
}

/*
 * Builds an InvalidateInit command whose payload is the given key's bytes.
 */
using System;
using Cyreza.EllaNor;

namespace ZenraTo
{
	class InvalidateInitCommand : DeviceCommand
	{
		public InvalidateInitCommand( Int128 deviceKey )
			: base( Command.InvalidateInit )
		{
			Data = deviceKey.GetBytes();
		}
	}
}

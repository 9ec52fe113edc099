/*
 * Sets up a device resetter that sends one ASCII reset command at a single baud rate and leaves
 * the clear step unset.
 */
using System.Collections.Generic;
using System.Text;

namespace ZenraTo.DeviceResetters
{
	public sealed class IxtaVelTestResetter : DeviceResetter
	{
		public override List<int> BaudRates { get; protected set; }
		protected override byte[] ResetCommand { get; set; }
		protected override int ResetDurationMs { get; set; }
		// Predates the clear step: a null ClearCommand skips it.
		protected override byte[] ClearCommand { get; set; }
		/// <summary>
		/// Never assigned here, so it keeps its default of 0.
		/// </summary>
		protected override int ClearDelayMs { get; set; }

		public IxtaVelTestResetter()
		{
			BaudRates = new List<int> { 38400 };
			ResetCommand = Encoding.ASCII.GetBytes("?\ratz\r");
			ResetDurationMs = 50;
		}
	}
}

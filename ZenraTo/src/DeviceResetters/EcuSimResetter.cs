using System.Collections.Generic;
using System.Text;

namespace ZenraTo.DeviceResetters
{
  /// <summary>
  /// Bootloader device resetter for EcuSim devices.
  /// </summary>
  public sealed class EcuSimResetter : DeviceResetter
  {
    /// <summary>
    /// Get or set the list of idle baud rates to check before reset.
    /// </summary>
    public override List<int> BaudRates { get; protected set; }

    /// <summary>
    /// Get the command to send in the clear step.
    /// </summary>
    protected override byte[] ClearCommand { get; set; }

    /// <summary>
    /// Get the delay between the clear and reset steps.
    /// </summary>
    protected override int ClearDelayMs { get; set; }

    /// <summary>
    /// Get the command to send in the reset step.
    /// </summary>
    protected override byte[] ResetCommand { get; set; }

    /// <summary>
    /// Get the delay between the reset and restore steps.
    /// </summary>
    protected override int ResetDurationMs { get; set; }

    /// <summary>
    /// Create resetter with default baud rates.
    /// </summary>
    public EcuSimResetter()
      : this(0)
    {
    }

    /// <summary>
    /// Create resetter with the given baud rate.
    /// </summary>
    /// <param name="baudRate">Idle baud rate or 0 for default</param>
    public EcuSimResetter(int baudRate)
    {
      if (baudRate > 0)
      {
        BaudRates = new List<int> { baudRate };
      }
      else
      {
        BaudRates = new List<int> { 38400, 115200 };
      }

      ClearCommand = Encoding.ASCII.GetBytes("");
      ClearDelayMs = 20;
      ResetCommand = Encoding.ASCII.GetBytes("reset\r");
      ResetDurationMs = 150;
    }
  }
}

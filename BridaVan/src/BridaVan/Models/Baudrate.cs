namespace BridaVan
{
    /// <summary>
    /// A firmware baud rate as the baud rate lists show it. Speed 0 means none was chosen: the
    /// rates of Connection.FwBaudRates are then tried in turn.
    /// </summary>
    public class Baudrate
    {
        public int Speed { get; set; }

        /// <summary>
        /// "Auto" for Speed 0. It does not parse as a number, so the manual connection dialog reads
        /// it as 0.
        /// </summary>
        public override string ToString()
        {
            return Speed == 0 ? "Auto" : Speed.ToString();
        }
    }
}

namespace BridaVan
{
    /// <summary>
    /// A serial port the manual connection dialog lists, by its name (e.g. COM3).
    /// </summary>
    public class ComPort
    {
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}

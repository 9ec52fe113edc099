namespace BridaVan
{
    /// <summary>
    /// A connection type the manual connection dialog offers ("COM Port" or "TCP/IP").
    /// </summary>
    public class ConnectionType
    {
        public string Type { get; set; }

        public override string ToString()
        {
            return Type;
        }
    }
}

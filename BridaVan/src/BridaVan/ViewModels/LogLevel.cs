/*
 * Wraps a log level name; ToString returns it, so lists display the bare name.
 */
namespace BridaVan.ViewModels
{
    class LogLevel
    {
        public string Level { get; set; }

        public override string ToString()
        {
            return Level;
        }
    }
}

using System.IO;

namespace BridaVan.Services
{
    /// <summary>
    /// The log shown to the user: lines are added, cleared and saved to a file.
    /// </summary>
    public interface IDataLoggerService
    {
        /// <summary>Adds one line. Call on the UI thread.</summary>
        void Add(string line);

        void ClearLog();

        /// <summary>Writes the whole log to the stream, which stays open.</summary>
        void SaveLog(Stream stream);
    }
}

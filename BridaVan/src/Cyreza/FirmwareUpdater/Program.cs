using System;

namespace Cyreza.FirmwareUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            using (Controller controller = new Controller())
            {
                controller.RunApp();
            }
        }
    }
}

using System.ServiceProcess;

namespace TorreLor
{
    /// <summary>
    /// Service entry point; the process only runs when the service control manager starts it.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] 
            { 
                new TorreLor() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}

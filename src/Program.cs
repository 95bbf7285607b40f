using System;
using System.IO;
using Extention.Debug;

namespace BraroTia
{
    public static class Program
    {
        /// <summary>
        /// The log that ViewModelLocator registers, a file beside the program.
        /// </summary>
        public static ILog Log { get; } = new FileLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraroTia.log"));

        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

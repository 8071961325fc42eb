/*
 * Entry point that adds TLS 1.2 to the enabled protocols, then either runs a two-argument smoke
 * routine and exits or starts the Windows Forms shell, optionally seeding demo values first; it
 * also defines an exception carrying a numeric code.
 */
using System;
using System.Net;

namespace ZalvoTro
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // The |= keeps protocols already enabled and adds TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so a flag plus two values needs length 4.
            if (args.Length >= 4 && args[1] == "--smoke")
            {
                // Blocks until the async run finishes, then exits without opening a window.
                Smoke.RunAsync(args[2], args[3]).GetAwaiter().GetResult();
                return;
            }
            if (args.Length >= 4 && args[1] == "--ui-demo")
            {
                // Runs before the form is constructed, and the UI still starts afterward.
                ShellForm.SetDemo(args[2], args[3]);
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new ShellForm());
        }
    }

    internal sealed class ApiException : Exception
    {
        public int Code;
        public ApiException(int code, string message) : base(message) { Code = code; }
    }
}

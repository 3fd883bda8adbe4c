using System;
using System.Windows.Forms;
using System.Net;

namespace Valberio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
            // Requests go out without waiting for an HTTP 100-Continue reply from the server
            // before sending the body.
            ServicePointManager.Expect100Continue = false;
            Application.Run(new MainForm());
        }
    }
}

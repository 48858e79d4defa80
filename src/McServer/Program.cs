/*
 * Configures log4net, logs startup, then runs the app form on the STA UI thread until that form
 * closes; the listener workers log through Logger.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using log4net;
using log4net.Config;

namespace McServer
{
    static class Program
    {
        // must be initialized first
        public static readonly ILog Logger = LogManager.GetLogger(" >> ");

        [STAThread]
        static void Main()
        {
            // log4net settings come from McServer.exe.config
            XmlConfigurator.Configure();
            // Logged only after Configure, so this message reaches the configured appenders.
            Logger.Info("TCPServer Started");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new app());
        }
    }
}

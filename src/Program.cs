/*
 * Starts the launcher updater. The first command-line argument becomes an Updater in a static
 * field that the form reads, and the form runs only if creating it succeeds.
 */
using System;
using System.Windows.Forms;

namespace EstateCard.Launcher
{
    static class Program
    {
        public static Updater Updater;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // With no argument nothing runs. An address that Uri cannot parse throws, and its
            // message is shown before the program exits.
            if (args.Length == 0) return;
            try
            {
                Updater = new Updater(args[0]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Обновление лаунчера карты учета", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm());
        }
    }
}

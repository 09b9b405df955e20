/*
 * Starts the app on a single-threaded apartment thread with visual styles and runs the reader form
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace PrinciplesBeforePersonalities
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ReaderForm());
        }
    }
}

/*
 * Starts the WPF application only if the named system mutex can be acquired within two seconds.
 * Otherwise it shows a message box and returns without creating App.
 */
using System;
using System.Threading;
using System.Windows;

namespace DrameDor
{
    public class Program
    {
        public static String ArgumentAccessToken { get; private set; }

        [STAThread]
        public static void Main()
        {
            using Mutex mutex = new Mutex(false, "DrameDorSingleInstanceMutex");
            if (mutex.WaitOne(2000, false))
            {
                var app = new App();
                app.InitializeComponent();
                app.Run();
            }
            else
            {
                MessageBox.Show("Stone is already running.");
            }
        }
    }
}

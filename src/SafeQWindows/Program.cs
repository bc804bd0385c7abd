/*
 * Starts the tray client. Main sends Console output to a log file in the temp folder, builds a
 * MainForm and runs its pipe-server loop on a separate thread. It then runs a WinForms message
 * loop that has no visible main form, and hides the tray icon once that loop returns after
 * Application.Exit. The public helpers support the rest of the program: ReduceMemoryConsumption
 * trims the process after work, and MessageBoxShow, backed by MySetForegroundWindow, brings a
 * message box to the front even when the caller has no window of its own.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;

namespace SafeQWindows
{
    static class Program
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetWindowThreadProcessId(HandleRef handle, out int processId);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32", SetLastError = true)]
        public static extern int AttachThreadInput(int idAttach, int idAttachTo, int fAttach);

        [DllImport("KERNEL32.DLL", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        [DllImport("KERNEL32.DLL", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Brings windowHandle to the front. When the current foreground window belongs to another
        /// thread, that thread's input is attached to the target window's thread only while
        /// SetForegroundWindow runs and is detached right after, since Windows may otherwise refuse
        /// the foreground change.
        /// </summary>
        public static void MySetForegroundWindow(IntPtr windowHandle)
        {
            int dummyWindowProcessId;
            var windowThreadId = GetWindowThreadProcessId(
                new HandleRef(null, windowHandle),
                    out dummyWindowProcessId);

            var foregroundThreadId = GetWindowThreadProcessId(
                new HandleRef(null, GetForegroundWindow()),
                    out dummyWindowProcessId);

            if (windowThreadId == foregroundThreadId)
            {
                SetForegroundWindow(windowHandle);
                return;
            }

            AttachThreadInput(foregroundThreadId, windowThreadId, 1);
            SetForegroundWindow(windowHandle);
            AttachThreadInput(foregroundThreadId, windowThreadId, 0);
        }

        private static void ReduceMemoryConsumptionInternal()
        {
            Thread.Sleep(TimeSpan.FromMilliseconds(100));
            GC.Collect();
            // Passing -1 for both sizes asks Windows to remove as many pages as possible from the
            // working set, once the 100 ms pause and the collection have released managed memory.
            SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);
        }

        public static void ReduceMemoryConsumption()
        {
            // Runs on its own thread so callers such as the pipe server do not wait for the pause
            // and the collection.
            var thread = new Thread(ReduceMemoryConsumptionInternal);
            thread.Start();
        }

        /// <summary>
        /// Specific MessageBox.Show that will display the message box in the foreground, even
        /// if the caller is not and does its best to avoid the popup to be created but hidden
        /// </summary>
        /// <param name="owner">The owner</param>
        /// <param name="text">The text</param>
        /// <param name="caption">the caption</param>
        /// <param name="buttons">the buttons</param>
        /// <param name="icon">The icon</param>
        /// <returns></returns>
        public static DialogResult MessageBoxShow(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            IWin32Window myOwner = owner;
            Form formTemp = null;
            bool tempCreated = false;
            // Without an owner, a temporary MainForm is shown and forced to the foreground so the
            // box has a visible parent; it is closed again once the box returns.
            if (myOwner == null)
            {
                formTemp = new MainForm();
                formTemp.Show();
                tempCreated = true;
                MySetForegroundWindow(formTemp.Handle);
                myOwner = formTemp;
            }

            // RtlReading is added only for right-to-left UI cultures; otherwise no options are
            // set.
            MessageBoxOptions mbo = 0;
            if (CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft)
                mbo |= MessageBoxOptions.RtlReading;

            var result = MessageBox.Show(myOwner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1, mbo);

            if (tempCreated)
                formTemp.Close();

            return result;
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Directory.CreateDirectory(Path.GetTempPath() + @"GardaTra\Printers");
            try
            {
                // FileMode.Create truncates the previous log on each start, and AutoFlush writes
                // each line to the file straight away.
                Console.SetOut(new StreamWriter(new FileStream(Path.GetTempPath() + @"GardaTra\Printers\SafeQClientUI.log", FileMode.Create)) { AutoFlush = true });
            }
            catch (Exception e)
            {
                // If the redirect failed, this still goes to the original console output.
                Console.WriteLine("Exeception when try to write log out: " + e);
            }
            Console.WriteLine("SafeQ Client SF is starting....");
            try
            {
                System.Environment.CurrentDirectory = Application.StartupPath;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += Application_ThreadException;
                var mainForm = new MainForm();
                // The pipe server runs off the UI thread so that waiting for pipe connections does
                // not block the message loop.
                Thread thread = new Thread(mainForm.ServerThread);
                thread.Start();
                // Runs without a main form and returns only when Application.Exit is called, for
                // example when the server thread ends.
                Application.Run();
                mainForm.DisableSystrayIcon();
                Console.WriteLine("Appication started with success in background !");
            }
            catch (Exception e)
            {
               Console.WriteLine("Exception when try to start: " + e.ToString());
            }
        }

        /// <summary>
        /// Logs exceptions that reach the UI thread instead of letting WinForms show its default
        /// error dialog.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Console.WriteLine("Unhandled Thread Exception");
            Console.WriteLine(e.Exception.Message);
            Console.WriteLine(e.Exception.StackTrace);
        }
    }
}

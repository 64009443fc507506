/*
 * Watches the local machine on two timers and reports what it finds as slash-separated lines on
 * standard output. The first command-line argument holds three '/'-separated sections of
 * comma-separated values: name fragments to kill, window classes to detect, and exact process
 * names exempt from killing. Every 100 ms, tick snapshots all processes, kills those that match a
 * fragment and are not exempt, prints a keep-alive line and reports more than one MapleStory
 * client. Every second, tick2 looks for the listed window classes and stops its own timer after
 * the first pass that finds one.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Timers;
using Microsoft.VisualBasic.CompilerServices;

namespace ProcessBlocker
{
    internal static class Module1
    {
        /// <summary>
        /// Console.Read blocks the main thread while the timers fire on pool threads, so the
        /// program runs until input arrives or stdin closes.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            aTimer.AutoReset = true;
            aTimer.Interval = 100.0;
            aTimer.Elapsed += tick;
            aTimer.Start();
            aTimer2.AutoReset = true;
            aTimer2.Interval = 1000.0;
            aTimer2.Elapsed += tick2;
            aTimer2.Start();
            Console.Read();
        }

        private static void tick(object sender, ElapsedEventArgs e)
        {
            // This count is local, so ticks that overlap when a scan runs past 100 ms do not share
            // it.
            int mapleCount = 0;
            Process[] processes = Process.GetProcesses();
            try
            {
                foreach (Process process in processes)
                {
                    bool blocked = false;
                    if (process.ProcessName.ToLower() == "maplestory")
                    {
                        mapleCount += 1;
                    }
                    // Fragments are not lowercased, so only lowercase fragments can match. An
                    // empty entry, such as one left by a trailing comma, is contained in every
                    // name. For the argument "cheat/X/cheatsafe", "CheatSafe" is kept because it
                    // equals the exempt name, while "CheatTool" is killed.
                    foreach (string fragment in Environment.GetCommandLineArgs()[1].Split(new char[] { '/' })[0].Split(new char[] { ',' }))
                    {
                        if (process.ProcessName.ToLower().Contains(fragment))
                        {
                            bool allowed = false;
                            foreach (string allowedName in Environment.GetCommandLineArgs()[1].Split(new char[] { '/' })[2].Split(new char[] { ',' }))
                            {
                                if (process.ProcessName.ToLower() == allowedName)
                                {
                                    allowed = true;
                                }
                            }
                            if (!allowed)
                            {
                                blocked = true;
                            }
                        }
                    }
                    if (blocked)
                    {
                        // A kill that is refused, or a process that exits first, skips only that
                        // process; the scan goes on.
                        try
                        {
                            process.Kill();
                            Console.WriteLine("Blocked/" + process.ProcessName);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing argument, ends this scan early. The
                // keep-alive below is still printed.
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            // This runs even when the scan ended early, and it releases each Process in the
            // snapshot.
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            Console.WriteLine("KA_PCH");
            // One client prints nothing.
            if (mapleCount > 1)
            {
                Console.WriteLine("MapleCount/" + mapleCount);
            }
            IntPtr firstWindow = FindWindow("MapleStoryClass", null);
            if (firstWindow != IntPtr.Zero)
            {
                // With a zero parent, this searches the top-level windows after the first one, so
                // a hit means at least two clients. This line can print in addition to the count
                // above.
                if (FindWindowEx(IntPtr.Zero, firstWindow, "MapleStoryClass", null) != IntPtr.Zero)
                {
                    Console.WriteLine("MapleCount/2");
                }
            }
        }

        public static void tick2(object sender, ElapsedEventArgs e)
        {
            // The middle section of the argument lists the window classes. This method has no
            // catch, so a missing section throws on every tick.
            string[] windowClasses = Environment.GetCommandLineArgs()[1].Split(new char[] { '/' })[1].Split(new char[] { ',' });
            for (int i = 0; i < windowClasses.Length; i++)
            {
                string windowClass = windowClasses[i];
                if (FindWindow(windowClass, null) != IntPtr.Zero)
                {
                    Console.WriteLine("Detected/" + windowClass);
                    // Disabling the timer stops later ticks but not this loop, so every class
                    // found in the same pass is still printed.
                    aTimer2.Enabled = false;
                }
            }
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, ref uint ProcessID);

        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// Runs tick every 100 ms.
        /// </summary>
        private static Timer aTimer = new Timer();

        /// <summary>
        /// Runs tick2 every second until a class is detected.
        /// </summary>
        private static Timer aTimer2 = new Timer();
    }
}

/*
 * Tests a helper process that scans running processes and X11 windows, judging it only by the
 * lines it prints. Each run starts the helper through setpriv, collects its output for a fixed
 * time, then stops it by writing "end" to its input. Target processes are renamed copies of
 * /bin/sleep, so their process names either match or miss the fragments in the argument. Target
 * windows are created through libX11 with a chosen class hint. The tests pass the argument as
 * three slash-separated parts: fragments to block, window classes to watch, and names to spare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace ProcessBlocker.Tests
{
    // One class, so that no test's processes or windows answer another's. Blocked fragments are
    // long names that only these tests' processes carry.
    public class Module1Tests
    {
        // Runs the helper as the launcher does, without the right to kill other users' processes,
        // reads its lines for a while, then ends it through its input.
        private static List<string> Run(string argument, double seconds = 2)
        {
            // Dropping the kill capability from the bounding set means the helper, even as root,
            // cannot signal processes owned by other users.
            var info = new ProcessStartInfo("setpriv") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add("--bounding-set=-kill");
            info.ArgumentList.Add("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ProcessBlocker.dll"));
            if (argument != null)
                info.ArgumentList.Add(argument);
            var lines = new List<string>();
            using Process helper = Process.Start(info);
            // The handler runs on another thread while the list is read later, hence the lock; a
            // null line marks end of stream.
            helper.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            helper.BeginOutputReadLine();
            try
            {
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                // If the helper crashes or rejects its argument, it exits early and the test fails
                // here instead of reading partial output.
                Assert.False(helper.HasExited, "the helper ended by itself");
                helper.StandardInput.WriteLine("end");
                Assert.True(helper.WaitForExit(5000), "the helper did not end on input");
            }
            finally
            {
                // In the finally block so that a failed assertion never leaves a helper running.
                helper.Kill();
            }
            // Waiting without a timeout also lets the asynchronous output handler finish, so no
            // trailing line is lost.
            helper.WaitForExit();
            return lines;
        }

        // A copy of /bin/sleep under the given process name, run as root or as nobody.
        private static Process Sleeper(string name, bool asNobody = false)
        {
            // The copy is kept between runs; its file name becomes the process name that the
            // helper matches.
            string path = Path.Combine(Path.GetTempPath(), name);
            if (!File.Exists(path))
                File.Copy("/bin/sleep", path);
            // 65534 is the nobody user and group; the 60-second sleep outlasts any single test.
            return asNobody ? Process.Start("setpriv", $"--reuid=65534 --regid=65534 --clear-groups {path} 60") : Process.Start(path, "60");
        }

        private static void End(params Process[] processes)
        {
            // Null entries are skipped, since a second sleeper may never have been started.
            foreach (Process process in processes)
                process?.Kill();
        }

        private const string X11 = "libX11.so.6";
        [DllImport(X11)] private static extern IntPtr XOpenDisplay(string name);
        [DllImport(X11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(X11)] private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, IntPtr borderColor, IntPtr background);
        // The two strings stand for XClassHint's res_name and res_class.
        [DllImport(X11)] private static extern int XSetClassHint(IntPtr display, IntPtr window, string[] hint);
        [DllImport(X11)] private static extern int XFlush(IntPtr display);
        [DllImport(X11)] private static extern int XCloseDisplay(IntPtr display);

        // The display that $DISPLAY names: without one the window tests fail.
        private static IntPtr Display()
        {
            IntPtr display = XOpenDisplay(null);
            Assert.NotEqual(IntPtr.Zero, display);
            return display;
        }

        // Opens a top-level window of the given class; it closes with the display.
        private static void OpenWindow(IntPtr display, string name)
        {
            // res_name and res_class get the same name; the flush sends the window to the server
            // before the helper scans.
            XSetClassHint(display, XCreateSimpleWindow(display, XDefaultRootWindow(display), 0, 0, 10, 10, 0, 0, 0), new[] { name, name });
            XFlush(display);
        }

        [Fact]
        public void BlocksLowercasedNamesWithFragmentButSparesAllowedName()
        {
            // Started first, so each scan meets it first: a kill the helper may not do.
            Process refused = Sleeper("zzqtoolrefused", true);
            Process tool = Sleeper("zzqtool"), viewer = Sleeper("zzqtoolviewer"), mixed = Sleeper("ZzqMixed");
            try
            {
                // "zzqtoolviewer" contains the blocked "zzqtool" but is listed as allowed in the
                // third part.
                List<string> lines = Run("zzqtool,zzqmixed//zzqtoolviewer");
                Assert.Contains("Blocked/zzqtool", lines);
                // Matching is done on the lowercased name, but the line reports the name as the
                // process carries it.
                Assert.Contains("Blocked/ZzqMixed", lines);
                Assert.DoesNotContain("Blocked/zzqtoolviewer", lines);
                Assert.True(tool.WaitForExit(1000) && mixed.WaitForExit(1000));
                // Tool being killed even though refused is met first shows that a failed kill does
                // not stop the scan.
                Assert.False(viewer.HasExited || refused.HasExited);
            }
            finally
            {
                End(refused, tool, viewer, mixed);
            }
        }

        [Fact]
        public void KeepsAliveWithoutArgument()
        {
            List<string> lines = Run(null);
            // At least five keepalive lines within two seconds, and nothing else printed.
            Assert.True(lines.Count >= 5);
            Assert.All(lines, line => Assert.Equal("KA_PCH", line));
        }

        [Fact]
        public void CountsTwoClientsByProcessName()
        {
            Process first = Sleeper("MapleStory"), second = null;
            try
            {
                // A single client must produce no count line; only the second one brings
                // MapleCount/2.
                Assert.DoesNotContain(Run("zzqnomatch//"), line => line.StartsWith("MapleCount/"));
                second = Sleeper("MapleStory");
                Assert.Contains("MapleCount/2", Run("zzqnomatch//"));
            }
            finally
            {
                End(first, second);
            }
        }

        [Fact]
        public void DetectsWatchedWindowOnce()
        {
            IntPtr display = Display();
            try
            {
                OpenWindow(display, "ZzqWatched");
                // Three seconds allows several scans, so Single shows the window is reported once
                // rather than on every scan.
                List<string> lines = Run("zzqnomatch/ZzqWatched,ZzqAbsent/", 3);
                Assert.Single(lines, line => line == "Detected/ZzqWatched");
                Assert.DoesNotContain("Detected/ZzqAbsent", lines);
            }
            finally
            {
                XCloseDisplay(display);
            }
        }

        [Fact]
        public void CountsTwoClientsByWindow()
        {
            IntPtr display = Display();
            try
            {
                OpenWindow(display, "MapleStoryClass");
                // The same counting rule as above, this time driven by windows of this class
                // rather than by process names.
                Assert.DoesNotContain(Run("zzqnomatch//"), line => line.StartsWith("MapleCount/"));
                OpenWindow(display, "MapleStoryClass");
                Assert.Contains("MapleCount/2", Run("zzqnomatch//"));
            }
            finally
            {
                XCloseDisplay(display);
            }
        }
    }
}

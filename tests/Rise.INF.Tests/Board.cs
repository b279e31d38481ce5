/*
 * Test helper that starts the UTBoard program under mono for one test, collects every line it
 * prints, and lets tests wait for and read back the command frames it logged. The constructor
 * blocks until the program reports that it is listening, so a test can call Open right away, and
 * Dispose kills the process if it is still running. Parallel tests are turned off for the assembly
 * because every Board uses the same fixed loopback ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rise.INF.Tests
{
    /// <summary>
    /// Runs the stand-in UT board (stubs/UTBoard) for one test and reads the commands it prints.
    /// </summary>
    sealed class Board : IDisposable
    {
        readonly Process m_Process;
        readonly List<string> m_Lines = new List<string>();

        public Board()
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UTBoard.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            m_Process = Process.Start(info);
            // The handler runs on another thread, hence the lock. It is attached before
            // BeginOutputReadLine so that no line is missed.
            m_Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_Lines) m_Lines.Add(e.Data); };
            m_Process.BeginOutputReadLine();
            // Until does not throw on a timeout, so if "listening" never appears the constructor
            // still returns after 5 s.
            Until(() => Printed("listening"));
        }

        public bool Exited { get { return m_Process.WaitForExit(5000); } }

        public bool Printed(string text)
        {
            lock (m_Lines) return m_Lines.Any(l => l.Contains(text));
        }

        /// <summary>
        /// Waits for count frames of command cmd and returns each as "ch=N data=XX-XX".
        /// </summary>
        public string[] Sent(int cmd, int count = 1)
        {
            // The trailing space keeps cmd=3 from also matching cmd=32 or cmd=36.
            string head = "cmd=" + cmd + " ";
            Func<string[]> sent = () => { lock (m_Lines) return m_Lines.Where(l => l.StartsWith(head)).Select(l => l.Substring(head.Length)).ToArray(); };
            // After the 5 s limit the frames seen so far are returned, so callers assert on the
            // count. With count 0 this returns at once.
            Until(() => sent().Length >= count);
            return sent();
        }

        /// <summary>
        /// Polls every 20 ms until done is true or ms milliseconds have passed, and returns without
        /// an error either way.
        /// </summary>
        public static void Until(Func<bool> done, int ms = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
        }

        public static UTInterface Open()
        {
            var ut = new UTInterface { P_DeviceIP = "127.0.0.1" };
            Assert.True(ut.OpenDevice(true));
            return ut;
        }

        public void Dispose()
        {
            if (!m_Process.HasExited)
                m_Process.Kill();
            m_Process.WaitForExit();
        }
    }
}

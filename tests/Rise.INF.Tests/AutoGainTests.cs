using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Rise.INF.Tests
{
    /// <summary>
    /// Needs an X display (the test command starts Xvfb) and xdotool to press OK on the message boxes.
    /// </summary>
    public class AutoGainTests
    {
        [Theory]
        [InlineData(1, 20.0, 26.0)]
        [InlineData(-1, 33.0, 39.0)]
        public void AutoGain_WritesCorrectionRowsAtTheAppliedGains(int dir, double gmin, double gmax)
        {
            string file = "ad8338_0.txt";
            File.Delete(file);
            using (var board = new Board())
            {
                var ut = Board.Open();
                ut.SetChDataSize(0, 64);
                ut.SetChEnable(0, 1);
                ut.SetChTGCCurve(0, "");
                ut.StartWork();

                bool running = true;
                var host = new Thread(() =>
                {
                    // The host's part: keep P_Amp_RealTime at the latest peak, and press OK on each message box.
                    int tick = 0;
                    while (running)
                    {
                        UTData data;
                        while (ut.ReadData().TryDequeue(out data))
                            ut.P_Amp_RealTime = data.WaveData.Max() * 100.0 / 255;
                        if (++tick % 25 == 0)
                            Process.Start("xdotool", "key Return").WaitForExit();
                        Thread.Sleep(20);
                    }
                });
                host.Start();
                ut.StartAutoGain(0, gmin, gmax, 2, 0.1, true, dir);
                Board.Until(() => ut.P_Grec == (dir == -1 ? gmin : gmax), 30000);
                Thread.Sleep(1500);
                ut.StopAutoGain();
                running = false;
                host.Join();
                ut.CloseDevice();

                double[] applied = board.Sent(15, 0)
                    .Select(l => BitConverter.ToInt16(l.Split('=')[2].Split('-').Select(b => Convert.ToByte(b, 16)).ToArray(), 2) / 100.0)
                    .ToArray();
                double[][] rows = File.ReadAllLines(file)
                    .Select(l => l.Split('\t').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                    .ToArray();
                // One row per 0.1 dB from the starting gain to the other end of the range.
                double start = dir == -1 ? gmax : gmin;
                Assert.Equal(Enumerable.Range(0, 60).Select(i => Math.Round(start + dir * 0.1 * i, 1)), rows.Take(60).Select(r => r[0]));
                // Each 2 dB step's corrected gain is one the board applied, and the stand-in's echo needs little correction.
                foreach (double[] row in rows.Take(60).Where((r, i) => i % 20 == 0))
                {
                    Assert.Contains(row[1], applied);
                    Assert.InRange(row[2], -0.5, 0.5);
                }
            }
        }
    }
}

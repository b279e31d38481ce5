// 示例：宿主程序使用Rise.INF的方式（板卡在127.0.0.1）
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Rise.INF.Example
{
    class Program
    {
        /// <summary>
        /// Picks the action from args[0]; a missing or unknown command prints the usage text and
        /// returns exit code 1. Arguments after the command are read by position with no count
        /// check, so a short list ends in an IndexOutOfRangeException.
        /// </summary>
        static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "acquire":
                    Acquire();
                    return 0;
                case "mode":
                    // Through Run, SetTestMode's return value is printed and also becomes the
                    // process exit code.
                    return Run(ut => ut.SetTestMode(int.Parse(args[1])));
                case "exitrun":
                    return Run(ut => ut.ExitRun());
                case "autogain":
                    // The order is CH DIR GMIN GMAX LIM INC. The four gain values go through
                    // Number, so "0.1" parses the same in every culture, while CH and DIR use
                    // int.Parse with the current culture.
                    AutoGain(int.Parse(args[1]), int.Parse(args[2]), Number(args[3]), Number(args[4]), Number(args[5]), Number(args[6]));
                    return 0;
                case "put":
                    // SCPOperation takes host, port, user and password. args[5] is the local file
                    // and args[6] the remote path, and Put's return value is printed as it is (the
                    // tests expect 1 after an upload that succeeds).
                    Console.WriteLine("Put: " + new SCPOperation(args[1], args[2], args[3], args[4]).Put(args[5], args[6]));
                    return 0;
                case "get":
                    new SCPOperation(args[1], args[2], args[3], args[4]).Get(args[5], new DirectoryInfo(args[6]));
                    Console.WriteLine("Get: " + args[5] + " -> " + args[6]);
                    return 0;
            }
            Console.WriteLine("usage: acquire | mode 0|1 | exitrun | autogain CH DIR GMIN GMAX LIM INC"
                + " | put HOST PORT USER PASSWORD LOCAL REMOTE | get HOST PORT USER PASSWORD REMOTE LOCALDIR");
            return 1;
        }

        /// <summary>
        /// With the invariant culture, "1.5" means one and a half even where the current culture
        /// uses a comma as the decimal separator.
        /// </summary>
        static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every command that talks to the board goes through here, so callers only ever get an
        /// instance whose OpenDevice succeeded; a failure throws with the address in the message.
        /// </summary>
        static UTInterface Open()
        {
            var ut = new UTInterface { P_DeviceIP = "127.0.0.1" };
            if (!ut.OpenDevice(true))
                throw new Exception("no UT board at " + ut.P_DeviceIP);
            return ut;
        }

        static int Run(Func<UTInterface, int> job)
        {
            UTInterface ut = Open();
            int result = job(ut);
            Console.WriteLine("result: " + result);
            ut.CloseDevice();
            return result;
        }

        /// <summary>
        /// All channel settings are sent before StartWork, because the tests show that setters such
        /// as SetChSampleTime and SetChDataSize return -5 while the board is working.
        /// </summary>
        static void Acquire()
        {
            UTInterface ut = Open();
            ut.SetTriggerMode(1);
            ut.SetRPF(1000);
            for (int ch = 0; ch < 2; ch++)
            {
                ut.SetChPulseStartTime(ch, 0);
                ut.SetChDelay(ch, 1.5);
                ut.SetChSampleTime(ch, 50, 5.9);
                ut.SetChFilter(ch, 1);
                ut.SetChDetectionType(ch, 1);
                ut.SetChPulseWidth(ch, 100);
                ut.SetChDataSize(ch, 256);
                ut.SetChEnable(ch, 1);
                // The curve is set before the gain because SetChGain returns -6 on a channel that
                // has no TGC curve yet; here channel 0 then gets 10 dB and channel 1 gets 4 dB.
                ut.SetChTGCCurve(ch, "0,20;10,30");
                ut.SetChGain(ch, 10 - 6 * ch);
            }

            ut.StartWork();
            Thread.Sleep(1000);
            // Waveforms that arrive during the one-second sleep collect in the queue that ReadData
            // returns. ToArray copies them without removing any.
            UTData[] data = ut.ReadData().ToArray();
            Console.WriteLine("{0} waveforms", data.Length);
            foreach (UTData d in data.Take(4))
                Console.WriteLine("ch {0} pack {1} encoder1 {2} encoder2 {3} peak {4}", d.ChannelNo, d.PackCount, d.Encoder1, d.Encoder2, d.WaveData.Max());
            ut.StopWork();

            UTState s = ut.P_UTState;
            Console.WriteLine("status: time {0} s, received {1}, sent {2}, errors {3}/{4}, backlog {5}",
                s.ut_time_from_start, s.ut_rev_fpga_count, s.ut_send_win_count, s.ut_rev_fpga_err, s.ut_data_err_count, s.ut_send_unfinished_count);
            ut.CloseDevice();
        }

        /// <summary>
        /// 自动增益调整：宿主一直把通道最新波形的峰值（满幅255的百分比）写入P_Amp_RealTime，输入一行后停止
        /// </summary>
        static void AutoGain(int ch, int dir, double gmin, double gmax, double lim, double inc)
        {
            UTInterface ut = Open();
            ut.SetChDataSize(ch, 256);
            ut.SetChEnable(ch, 1);
            ut.SetChTGCCurve(ch, "");
            ut.StartWork();

            bool running = true;
            // The feeder thread drains the queue every 20 ms and keeps P_Amp_RealTime at this
            // channel's latest peak as a percentage of 255, so a peak byte of 204 gives 80.
            // Packets from other channels are dropped.
            var feed = new Thread(() =>
            {
                while (running)
                {
                    UTData d;
                    while (ut.ReadData().TryDequeue(out d))
                        if (d.ChannelNo == ch)
                            ut.P_Amp_RealTime = d.WaveData.Max() * 100.0 / 255;
                    Thread.Sleep(20);
                }
            });
            feed.Start();

            // With dir 1 the gain steps up from gmin, and with -1 it steps down from gmax, by inc
            // per step, as the auto-gain test's row check shows.
            ut.StartAutoGain(ch, gmin, gmax, lim, inc, true, dir);
            Console.WriteLine("calibrating channel {0}; press Enter to stop", ch);
            Console.ReadLine();
            // Auto gain is stopped first, then the feeder is stopped and joined, and only then is
            // the device closed, so no ReadData call runs after CloseDevice.
            ut.StopAutoGain();
            running = false;
            feed.Join();
            ut.CloseDevice();
            // The path ad8338_<ch>.txt is resolved against the current directory, which is where
            // the auto-gain test reads the file.
            Console.WriteLine("P_Grec {0}; correction file {1}", ut.P_Grec, Path.GetFullPath("ad8338_" + ch + ".txt"));
        }
    }
}

using System.Linq;
using System.Threading;
using Xunit;

namespace Rise.INF.Tests
{
    public class UTInterfaceTests
    {
        [Fact]
        public void OpenDevice_WithNoBoard_ReturnsFalse()
        {
            var ut = new UTInterface { P_DeviceIP = "127.0.0.1" };
            // With nothing listening on the board's ports, OpenDevice fails and GetConnected stays
            // false.
            Assert.False(ut.OpenDevice(true));
            Assert.False(ut.GetConnected());
        }

        [Fact]
        public void OpenDevice_ReadsStatus_CloseDeviceStopsAndCloses()
        {
            using (var board = new Board())
            {
                var ut = Board.Open();
                // The status packet carries the board's uptime in whole seconds and is sent about
                // once a second, so the test allows up to 3 s for it to reach 1.
                Board.Until(() => ut.P_UTState.ut_time_from_start >= 1, 3000);
                Assert.True(ut.GetConnected());
                Assert.True(ut.P_UTState.ut_time_from_start >= 1);

                ut.CloseDevice();
                // CloseDevice sends command 4 with an empty payload, and then the board reports
                // that the link has closed.
                Assert.Equal("ch=0 data=", board.Sent(4).Single());
                Board.Until(() => board.Printed("command link closed"));
                Assert.True(board.Printed("command link closed"));
            }
        }

        [Fact]
        public void Setters_SendTheirCommands()
        {
            using (var board = new Board())
            {
                var ut = Board.Open();
                Assert.Equal(0, ut.SetTriggerMode(2));
                Assert.Equal(0, ut.SetChPulseWidth(0, 100));
                Assert.Equal(0, ut.SetRPF(5000));
                Assert.Equal(0, ut.SetChPulseStartTime(1, 7));
                Assert.Equal(0, ut.SetChDelay(2, 1.5));
                Assert.Equal(0, ut.SetChSampleTime(0, 50, 5.9));
                Assert.Equal(0, ut.SetChFilter(0, 1));
                Assert.Equal(0, ut.SetChDetectionType(0, 1));
                Assert.Equal(0, ut.SetChDataSize(0, 100));
                Assert.Equal(0, ut.SetChEnable(3, 1));

                Assert.Equal("ch=0 data=02", board.Sent(6).Single());
                // A single SetChPulseWidth call gives 25 command-18 frames: one for channel 0 with
                // 46-00, then one for each channel from 0 to 23 with 14-00.
                string[] widths = board.Sent(18, 25);
                Assert.Equal("ch=0 data=46-00", widths[0]);
                Assert.Equal(Enumerable.Range(0, 24).Select(ch => "ch=" + ch + " data=14-00"), widths.Skip(1));
                Assert.Equal("ch=0 data=B8-0B-00-00", board.Sent(5).Single());
                Assert.Equal("ch=1 data=07-00-00-00", board.Sent(14).Single());
                // SetChDelay(2, 1.5) sends 150 (96-00) as a little-endian 16-bit value, which is
                // the delay times 100.
                Assert.Equal("ch=2 data=96-00", board.Sent(10).Single());
                Assert.Equal("ch=0 data=9E-06-00-00", board.Sent(13).Single());
                Assert.Equal("ch=0 data=01", board.Sent(17).Single());
                Assert.Equal("ch=0 data=01", board.Sent(11).Single());
                // SetChDataSize(0, 100) sends two 32-bit values: the size 100 (64-00-00-00) and
                // then 4.
                Assert.Equal("ch=0 data=64-00-00-00-04-00-00-00", board.Sent(8).Single());
                Assert.Equal("ch=3 data=01-00", board.Sent(9).Single());
                ut.CloseDevice();
            }
        }

        [Fact]
        public void Setters_RefuseOutOfRangeAndWhileWorking_CapModeSendsSampleTime()
        {
            // An instance that was never opened returns -4.
            Assert.Equal(-4, new UTInterface().SetTriggerMode(1));
            using (var board = new Board())
            {
                var ut = Board.Open();
                // A return of -6 marks a value out of range: a data size of 30, filter 3, and
                // delays of -1 and 700 are all refused.
                Assert.Equal(-6, ut.SetChDataSize(0, 30));
                Assert.Equal(-6, ut.SetChFilter(0, 3));
                Assert.Equal(-6, ut.SetChDelay(0, -1));
                Assert.Equal(-6, ut.SetChDelay(0, 700));

                Assert.Equal(0, ut.StartWork());
                // While the board is working, timing and size setters return -5. Detection type 4
                // returns -2 instead, and the same call is accepted after StopWork.
                Assert.Equal(-5, ut.SetTriggerMode(1));
                Assert.Equal(-5, ut.SetRPF(100));
                Assert.Equal(-5, ut.SetChSampleTime(0, 50, 5.9));
                Assert.Equal(-5, ut.SetChDataSize(0, 100));
                Assert.Equal(-2, ut.SetChDetectionType(0, 4));
                Assert.Equal(0, ut.StopWork());

                Assert.Equal(0, ut.SetChSampleTime(0, 50, 5.9));
                Assert.Equal(0, ut.SetChDetectionType(0, 4));
                Assert.Equal(0, ut.SetChDataSize(0, 100));
                // After detection type 4 the data-size frame changes: its first field is
                // A0-06-00-00 instead of 64-00-00-00, and its second field is 01 instead of 04.
                Assert.Equal("ch=0 data=A0-06-00-00-01-00-00-00", board.Sent(8).Single());
                // The refused SetTriggerMode(1) sent no command-6 frame, and Sent(6, 0) returns
                // without waiting.
                Assert.Empty(board.Sent(6, 0));
                ut.CloseDevice();
            }
        }

        [Fact]
        public void TGCCurveAndGain_SendPointsWithOffset()
        {
            using (var board = new Board())
            {
                var ut = Board.Open();
                // SetChGain returns -6 until the channel has a TGC curve.
                Assert.Equal(-6, ut.SetChGain(0, 2.5));
                Assert.Equal(0, ut.SetChTGCCurve(0, "1.5,10;3,20;"));
                Assert.Equal(0, ut.SetChGain(0, 2.5));
                Assert.Equal(0, ut.SetChTGCCurve(1, ""));
                Assert.Equal(0, ut.SetChGain(1, 2.5));
                Assert.Equal(-2, ut.SetChTGCCurve(0, "1,2,3"));

                string[] sent = board.Sent(15, 2);
                // Each point is a 16-bit time and a 16-bit gain, both times 100, and the channel
                // gain is added to each curve gain. "1.5,10;3,20;" with gain 2.5 gives 150,1250
                // and 300,2250, and the empty curve on channel 1 gives one point, 0,250. The
                // refused gain and the refused curve "1,2,3" sent nothing, so there are exactly
                // two frames.
                Assert.Equal(new[] { "ch=0 data=96-00-E2-04-2C-01-CA-08", "ch=1 data=00-00-FA-00" }, sent);
                ut.CloseDevice();
            }
        }

        [Fact]
        public void StartWork_QueuesWaveforms_StopWorkStops_ClearDataEmpties()
        {
            using (var board = new Board())
            {
                var ut = Board.Open();
                for (int ch = 0; ch < 2; ch++)
                {
                    Assert.Equal(0, ut.SetChDataSize(ch, 64));
                    Assert.Equal(0, ut.SetChEnable(ch, 1));
                }
                Assert.Equal(0, ut.StartWork());
                // With two channels, the board sends a pair of packets about every 12 ms, so 500
                // ms gives well over 10.
                Thread.Sleep(500);
                Assert.Equal(0, ut.StopWork());
                Thread.Sleep(300);

                UTData[] data = ut.ReadData().ToArray();
                Assert.True(data.Length > 10, "count " + data.Length);
                // A new board process numbers packets from 1, so PackCounts that run in sequence
                // show that none were lost or reordered. Channels alternate 0,1 because each frame
                // goes through the enabled channels in order.
                Assert.Equal(Enumerable.Range(1, data.Length), data.Select(d => d.PackCount));
                Assert.All(data, d => Assert.Equal(64, d.WaveData.Length));
                Assert.All(data, d => Assert.Equal(2 * d.Encoder1, d.Encoder2));
                Assert.Equal(data.Select((d, i) => i % 2), data.Select(d => d.ChannelNo));
                // The extra 200 ms confirm that nothing arrives after StopWork and that ToArray
                // did not empty the queue.
                Thread.Sleep(200);
                Assert.Equal(data.Length, ut.ReadData().Count);

                ut.ClearData();
                Assert.True(ut.ReadData().IsEmpty);
                ut.CloseDevice();
            }
        }

        [Fact]
        public void TestModeAndExitRun_SendTheirCommands()
        {
            UTInterface ut;
            using (var board = new Board())
            {
                ut = Board.Open();
                // SetTestMode(1) sends command 36, SetTestMode(0) sends command 35, and ExitRun
                // sends command 32, which makes the board program exit.
                Assert.Equal(0, ut.SetTestMode(1));
                Assert.Equal(0, ut.SetTestMode(0));
                Assert.Equal(0, ut.ExitRun());

                Assert.Single(board.Sent(36));
                Assert.Single(board.Sent(35));
                Assert.Single(board.Sent(32));
                Assert.True(board.Exited);
            }
            // After the board's program has ended, a new open connects to it again.
            Board.Until(() => !ut.GetConnected());
            using (var board = new Board())
            {
                Assert.True(ut.OpenDevice(true));
                Assert.Equal(0, ut.SetTestMode(1));
                Assert.Single(board.Sent(36));
                ut.CloseDevice();
            }
        }
    }
}

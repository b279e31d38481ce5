/*
 * Controls a device over two TCP connections: one carries setting commands out and waveform
 * packets in, the other brings fixed-size status packets. OpenDevice connects both and starts one
 * receive thread per connection. The waveform thread parses each packet into a UTData and enqueues
 * it for ReadData, while the status thread overwrites the shared UTState. Each Set method checks
 * its argument, builds a command with UTTools.SetData and sends it through SendToUT, and some of
 * them record per-channel values that later calls rely on, so sample time and detection type come
 * before SetChDataSize and a TGC curve before SetChGain. A separate auto-gain thread steps the
 * gain in stages of 2.0 against an externally set amplitude and appends a tab-separated correction
 * table to a text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using System.Globalization;

namespace Rise.INF
{
    /// <summary>
    /// UT数据类
    /// </summary>
    [Serializable]
    public class UTData
    {
        /// <summary>
        /// PackID comes from bytes 16-19 of the device packet header, while PackCount is numbered
        /// locally by the receive thread, starting at 1 after each StartWork.
        /// </summary>
        public int PackID;                  //包号
        public int PackCount;               //包序
        /// <summary>
        /// Filled from a single header byte, so the value is always in 0..255.
        /// </summary>
        public int ChannelNo;               //通道号
        public int Encoder1;               //编码器1
        /// <summary>
        /// Stored as the negated Int32 read from header bytes 8-11, while Encoder1 keeps the sign
        /// of bytes 12-15.
        /// </summary>
        public int Encoder2;               //编码器2
        /// <summary>
        /// Holds exactly m_DataSize bytes copied from just after the 20-byte header.
        /// </summary>
        public byte[] WaveData;            //波形值

        /// <summary>
        /// Leaves WaveData null; the receive thread sets every field before enqueuing.
        /// </summary>
        public UTData()
        {

        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="pre"></param>
        public UTData(UTData pre)
        {
            // A full copy: the waveform gets its own new array, so later changes to the source
            // bytes do not reach the copy; pre and pre.WaveData must both be non-null.
            this.PackID = pre.PackID;
            this.PackCount = pre.PackCount;
            this.ChannelNo = pre.ChannelNo;
            this.Encoder1 = pre.Encoder1;
            this.Encoder2 = pre.Encoder2;
            this.WaveData = new byte[pre.WaveData.Length];
            Buffer.BlockCopy(pre.WaveData, 0, this.WaveData, 0, pre.WaveData.Length);
        }
    }

    /// <summary>
    /// UT状态类
    /// </summary>
    public class UTState
    {
        /// <summary>
        /// Every field here is written by threadTCP2 from a fixed offset of each 24-byte status
        /// packet.
        /// </summary>
        public UInt16 ut_rev_fpga_err;              //接收FPGA的数据错误
        public UInt32 ut_time_from_start;           //存活时间
        public UInt32 ut_rev_fpga_count;            //接收FPGA的数据计数（开始工作以后共接受的包数，等于通道数的整数倍）
        public UInt32 ut_send_win_count;            //发送UDP的数据计数（开始工作以后共发送的包数，等于通道数的整数倍）
        public UInt32 ut_data_err_count;            //数据错误计数
        /// <summary>
        /// Read as an unsigned 16-bit value from status bytes 20-21.
        /// </summary>
        public UInt16 ut_send_unfinished_count;     //发送缓冲区的数据积压计数（发送速度比接收速度慢，需要缓冲在发送队列里的包数）
    }

    /// <summary>
    /// UT接口
    /// </summary>
    public class UTInterface
    {
        private string _thisVersion = "1.0";
        /// <summary>
        /// Becomes true only when the status thread starts and false when either receive thread
        /// ends, so it follows the status link rather than the return value of OpenDevice.
        /// </summary>
        private bool _isConnected = false;
        /// <summary>
        /// P_UTState hands out this same instance, which the status thread updates field by field
        /// in place.
        /// </summary>
        private UTState _utState = new UTState();
        /// <summary>
        /// OpenDevice uses this host for both connections, so P_DeviceIP must be set before
        /// OpenDevice is called.
        /// </summary>
        private string _deviceIP = "192.168.3.12";

        /// <summary>
        /// 获取接口版本
        /// </summary>
        public string P_ThisVersion { get { return _thisVersion; } }

        /// <summary>
        /// 获取是否已经连接
        /// </summary>
        public bool P_IsConnected { get { return _isConnected; } }

        /// <summary>
        /// 获取工控机状态
        /// </summary>
        public UTState P_UTState { get { return _utState; } }

        /// <summary>
        /// 获取或设置工控机IP
        /// </summary>
        public string P_DeviceIP { get { return _deviceIP; } set { _deviceIP = value; } }

        /// <summary>
        /// Commands are sent on TCP1 and waveform packets are read from it; TCP2 only receives.
        /// </summary>
        private TcpClient m_TCP1;                       //工作控制,及数据通信
        private TcpClient m_TCP2;                       //用于获取当前状态包

        /// <summary>
        /// Bytes per waveform packet are m_DataSize plus PACK_HEAD_SIZE, 100 + 20 = 120 by default;
        /// SetChDataSize replaces both for every channel at once, since they are not kept per
        /// channel.
        /// </summary>
        int m_packSize = 120;
        int m_DataSize = 100;

        /// <summary>
        /// Loop conditions of the two receive threads; clearing one lets its thread leave after the
        /// current receive returns.
        /// </summary>
        bool m_IsConnTCP1 = false;
        bool m_IsConnTCP2 = false;

        private Thread m_threadTCP2;
        private Thread m_threadRevFromUT;

        /// <summary>
        /// Passed as the first SetData argument of every command built in this class.
        /// </summary>
        private const byte WRITE_UT = 0x57;
        /// <summary>
        /// Loop bound for per-channel resets; the per-channel arrays below are sized with the
        /// literal 24 and must match it.
        /// </summary>
        private const int CH_COUNT = 24;                             //检测通道数量
        private const int PACK_HEAD_SIZE = 20;                       //每笔数据包信息字节长度

        /// <summary>
        /// Must hold a whole packet; SetChDataSize allocates a bigger buffer when a packet exceeds
        /// 1024 bytes, and the buffer never shrinks.
        /// </summary>
        private byte[] m_revBuf = new byte[1024];               //接收缓冲区

        /// <summary>
        /// Set only by a successful StartWork and cleared only by a successful StopWork; while
        /// true, SetTriggerMode, SetRPF, SetChSampleTime and SetChDataSize return -5.
        /// </summary>
        private bool m_IsStartWorking = false;                  //是否开始工作

        /// <summary>
        /// Last clamped value passed to SetRPF, 0 until then; SetChPulseWidth forces width 50
        /// whenever it is above 1500.
        /// </summary>
        private int m_RPF;                                      //重复频率

        /// <summary>
        /// Incremented only by the receive thread and reset by StartWork.
        /// </summary>
        private int m_PackCount = 0;                            //包序计数

        //波形数据队列
        private ConcurrentQueue<UTData> m_queueUTData = new ConcurrentQueue<UTData>();

        private double[] m_listGain = new double[24];           //所有通道的增益

        //增益曲线收集
        private class TGCCurve
        {
            /// <summary>
            /// Time holds 0.01 us units once SetChTGCCurve has multiplied the parsed value by 100;
            /// Gain is stored as parsed.
            /// </summary>
            public double Time;          //x
            public double Gain;          //y
        }

        /// <summary>
        /// One point list per channel; the entries stay null until OpenDevice creates them, so
        /// SetChTGCCurve and SetChGain need a successful open first.
        /// </summary>
        private List<TGCCurve>[] m_listTGCCurve = new List<TGCCurve>[24];

        /// <summary>
        /// Sample time per channel in 0.01 us units, written by SetChSampleTime and read by
        /// SetChDataSize; it is 0 until set.
        /// </summary>
        private int[] m_SampleTimeList = new int[24];          //采样时间
        /// <summary>
        /// Written by SetChDetectionType; value 4 makes SetChDataSize send a whole sample time in
        /// one packet.
        /// </summary>
        private int[] m_DetectionTypeList = new int[24];       //检测方式

        //自动增益调整参数
        private bool m_isStart;
        /// <summary>
        /// Runs one of the two calibration methods, chosen by the dir argument of StartAutoGain.
        /// </summary>
        private Thread m_threadAutoGain;
        /// <summary>
        /// Copied in by StartAutoGain before the thread starts and only read by the calibration
        /// threads.
        /// </summary>
        private double m_gmin;
        private double m_gmax;
        private double m_lim_a;
        private double m_inc_g;
        private int m_AutoGain_ch;
#region socket 接口
        /// <summary>
        /// 从UT接收波形（线程）
        /// </summary>
        private void threadReceiveFromUT()
        {
            while (m_IsConnTCP1)
            {
                try
                {
                    int revBytes;                               //已接受的字节
                    //接受整包数据
                    int revAllBytes = 0;                        //已接受的总字节
                    // A Receive can return fewer bytes than asked for, so reading continues at
                    // offset revAllBytes until exactly m_packSize bytes are in; a 120-byte packet
                    // may arrive as 80 then 40 bytes.
                    while (revAllBytes != m_packSize)
                    {
                        revBytes = m_TCP1.Client.Receive(m_revBuf, revAllBytes, m_packSize - revAllBytes, SocketFlags.None);
                        revAllBytes += revBytes;
                        // A zero-byte receive means the peer closed the connection. The thread
                        // marks itself disconnected and ends, so the next OpenDevice reconnects.
                        if (revBytes < 1)
                        {
                            _isConnected = false;
                            m_IsConnTCP1 = false;
                            return;
                        }
                    }

                    //数据处理
                    UTData data = new UTData();
                    // Header layout as parsed: byte 4 is the channel, bytes 8, 12 and 16 start
                    // Int32 values in host byte order as BitConverter reads them, and the waveform
                    // starts at byte 20.
                    data.ChannelNo = m_revBuf[4];                               
                    data.Encoder2 = -BitConverter.ToInt32(m_revBuf, 8);           
                    data.Encoder1 = BitConverter.ToInt32(m_revBuf, 12);  
                    data.PackID = BitConverter.ToInt32(m_revBuf, 16);
                    // Only this thread increments the counter, so packets are numbered 1, 2, 3 in
                    // arrival order after StartWork resets it.
                    m_PackCount++;
                    data.PackCount = m_PackCount;
                    data.WaveData = new byte[m_DataSize];
                    Buffer.BlockCopy(m_revBuf, PACK_HEAD_SIZE, data.WaveData, 0, m_DataSize);
                    // The consumer takes items from this queue through ReadData; nothing here
                    // limits its length.
                    m_queueUTData.Enqueue(data);
                }
                catch (Exception)
                {
                    // Any exception, including the socket being closed by CloseDevice, ends the
                    // receive thread and marks it disconnected, as a closed connection does.
                    _isConnected = false;
                    m_IsConnTCP1 = false;
                    return;
                }
            }
        }

        /// <summary>
        /// 当前状态包接受放（线程）
        /// </summary>
        private void threadTCP2()
        {
            // The status packet is a fixed 24 bytes.
            byte[] revBuf = new byte[24];
            int bytesRec, revAllBytes;
            int size = 24;
            // The only place where _isConnected becomes true.
            _isConnected = true;
            while (m_IsConnTCP2)
            {
                try
                {
                    //接受整包数据
                    revAllBytes = 0;
                    // Same partial-read loop as the waveform thread, here over a fixed 24 bytes.
                    while (revAllBytes != size)
                    {
                        bytesRec = m_TCP2.Client.Receive(revBuf, revAllBytes, size - revAllBytes, SocketFlags.None);
                        revAllBytes += bytesRec;
                        // A zero-byte receive ends the thread and clears only _isConnected;
                        // m_IsConnTCP2 stays true until CloseDevice.
                        if (bytesRec < 1)
                        {
                            _isConnected = false;
                            return;
                        }
                    }

                    //数据处理
                    _utState.ut_rev_fpga_err = BitConverter.ToUInt16(revBuf, 2);
                    // Fields, including ut_rev_fpga_err above, come from offsets 2, 4, 8, 12, 16
                    // and 20; bytes 0-1 and 22-23 of the packet are not read.
                    _utState.ut_time_from_start = BitConverter.ToUInt32(revBuf, 4);
                    _utState.ut_rev_fpga_count = BitConverter.ToUInt32(revBuf, 8);
                    _utState.ut_send_win_count = BitConverter.ToUInt32(revBuf, 12);
                    _utState.ut_data_err_count = BitConverter.ToUInt32(revBuf, 16);
                    _utState.ut_send_unfinished_count = BitConverter.ToUInt16(revBuf, 20);
                }
                catch
                {
                    // Any exception ends the status thread, including the one raised when
                    // CloseDevice aborts it or closes its socket.
                    _isConnected = false;
                    return;
                }
            }
        }

        /// <summary>
        /// 发送至UT
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        private int SendToUT(byte[] buf)
        {
            try
            {
                // Return codes: 0 when every byte was sent, -1 when Send reported fewer, -4 on any
                // exception, which also covers calling before OpenDevice has created m_TCP1.
                if (buf.Length == m_TCP1.Client.Send(buf))
                {
                    // Every successful command is followed by a 3 ms pause, so SetRPF above 1500
                    // spends at least 24 such pauses on pulse widths first.
                    Thread.Sleep(3);
                    return 0;
                }

                return -1;
            }
            catch (Exception)
            {
                return -4;
           }
        }
#endregion
        /// <summary>
        /// 获取连接是否状态
        /// </summary>
        /// <returns></returns>
        public bool GetConnected()
        {
            // Same value as P_IsConnected.
            return _isConnected;
        }

        /// <summary>
        /// 打开工控机设备
        /// </summary>
        /// <returns></returns>
        public bool OpenDevice(bool flag)
        {
            // While the waveform receive thread is running, a second open does nothing and reports
            // success.
            if (m_IsConnTCP1)
                return true;
            // Waveform and command traffic use port 2000, status uses port 2001; a null result for
            // TCP1 ends the open with false.
            m_TCP1 = TimeOutSocket.TryConnect(_deviceIP, 2000, 3000, flag);
            m_TCP2 = TimeOutSocket.TryConnect(_deviceIP, 2001, 1000, flag);
            if (m_TCP1 == null)
                return false;

            // The status thread, which is what sets _isConnected, starts only when both
            // connections are up.
            if (m_TCP1.Connected && m_TCP2.Connected)
            {
                m_IsConnTCP2 = true;
                m_threadTCP2 = new Thread(new ThreadStart(threadTCP2));
                m_threadTCP2.Start();
            }

            
            // On every successful open, gains are zeroed and each channel gets a new empty TGC
            // list, so any curve set before is dropped.
            if (m_TCP1.Connected)
            {
                //初始化增益为0
                for (int i = 0; i < CH_COUNT; i++)
                {
                    m_listGain[i] = 0;
                    m_listTGCCurve[i] = new List<TGCCurve>();       //初始化
                }

                // The flag is set before Start so the new thread's loop condition is already true.
                m_IsConnTCP1 = true;
                m_threadRevFromUT = new Thread(new ThreadStart(threadReceiveFromUT));
                m_threadRevFromUT.Start();
                return true;
            }

            // TCP1 did not connect: the status connection is closed and the open reports failure.
            m_TCP2.Close();
            return false;

        }

        /// <summary>
        /// 关闭工控机设备
        /// </summary>
        public void CloseDevice()
        {
            // The status channel is shut down first, then the command channel.
            if (m_IsConnTCP2)                                           //关闭TCP2通道
            {
                m_IsConnTCP2 = false;
                m_threadTCP2.Abort();
                m_TCP2.Close();
            }

            if (m_IsConnTCP1)                                           //关闭TCP1通道
            {
                // StopWork has to run before m_TCP1 is closed because it sends through that
                // socket; its result is not checked, so closing goes on either way.
                StopWork();
                m_IsConnTCP1 = false;
                m_threadRevFromUT.Abort();
                m_TCP1.Close();
            }
            Console.WriteLine("exit UT*******************************************.");
        }

        /// <summary>
        /// 设置触发方式
        /// </summary>
        /// <param name="triggerMode">1:内同步  2:外同步   3:编码器1   4:编码器2（不能启动设备的时候修改）</param>
        /// <returns></returns>

        public int SetTriggerMode(int triggerMode)
        {
            
            Console.WriteLine("trigmode:"+triggerMode.ToString());
            Console.WriteLine();
            // The trigger mode can only change while the device is stopped.
            if (m_IsStartWorking)
                return -5;

            byte[] cmd;
            //无数据内容
            //字节内容0 触发方式
            byte[] data = new byte[1];
            // The mode is cast to one byte with no range check here.
            data[0] = (byte)triggerMode;
            // Across this class, the SetData arguments after WRITE_UT are a command number, a
            // channel byte, the payload length and the payload.
            cmd = UTTools.SetData(WRITE_UT, 6, 0, 1, data);

            return (SendToUT(cmd));
        }

        /// <summary>
        /// 设置重复频率-设置RPF（不能启动设备的时候修改）
        /// </summary>
        /// <param name="RPF"></param>
        /// <returns></returns>
        public int SetRPF(int RPF)
        {
            Console.WriteLine("RPF:"+RPF.ToString());
            Console.WriteLine();
            if (m_IsStartWorking)
                return -5;

            // Clamped to [1,3000]: 0 becomes 1 and 5000 becomes 3000.
            if (RPF < 1)//范围[1,3000]
                RPF = 1;
            if (RPF > 3000)
                RPF = 3000;

            //发波宽度调整
            if (RPF > 1500)//机械波速快，重复频率高时需要调整发波宽度为50ns
            {
                // Above 1500 every channel first gets pulse width 50; m_RPF still holds the
                // previous value during these calls, and their return codes are not checked.
                for (int i = 0; i < CH_COUNT; i++)
                    this.SetChPulseWidth(i, 50);          //设置发波宽度  
            }

            // Stored before sending and kept even if the send fails, so later SetChPulseWidth
            // calls see it.
            m_RPF = RPF;

            byte[] cmd;
            //无数据内容
            //字节内容1:脉冲重复时间,单位us
            byte[] data = UTTools.intToBytes(RPF);

            // The payload length is whatever intToBytes returned, not a fixed count.
            cmd = UTTools.SetData(WRITE_UT,
                                   5,
                                   0,
                                   (short)data.Count(),
                                   data);
            
            return(SendToUT(cmd));


        }

        /// <summary>
        /// 发波开始时间
        /// </summary>
        /// <param name="ch"></param>
        /// <param name="us"></param>
        /// <returns></returns>
        public int SetChPulseStartTime(int ch, int us)
        {
            Console.WriteLine("pulse stime CH:" + ch.ToString()+"time:"+us.ToString());
            Console.WriteLine();
            // Negative times are rejected with -6; there is no upper bound and the channel is not
            // checked.
            if (us < 0)
                return -6;

            byte[] cmd;
            //无数据内容
            //字节内容us为需设置的时间
            byte[] data = UTTools.intToBytes(us);

            cmd = UTTools.SetData(WRITE_UT,
                                   14,
                                   (byte)ch,
                                   (short)data.Count(),
                                   data);

            return (SendToUT(cmd));
        }

        /// <summary>
        /// 设置时基起点-延时(单位:us)
        /// </summary>
        /// <param name="channelNumber">通道值[0,23]</param>
        /// <param name="delayTime">延时值[0,655.35]</param>
        /// <returns></returns>
        public int SetChDelay(int channelNumber, double delayTime)
        {
            Console.WriteLine("deley CH: " + channelNumber.ToString()+"time: "+delayTime.ToString());
            Console.WriteLine();
            // Accepted range is [0,655.35], the most that the UInt16 in 0.01 us can hold.
            if (delayTime < 0 || delayTime > 655.35)
            {
                return -6;
            }

            byte[] cmd;
            //无数据内容
            //字节内容为延时时间,精确到0.01us
            byte[] data = System.BitConverter.GetBytes((UInt16)(delayTime * 100));

            // Payload is the delay in 0.01 us truncated to UInt16: 12.345 gives 1234.5, sent as
            // 1234 in two bytes.
            cmd = UTTools.SetData(WRITE_UT,
                                   10,
                                   (byte)channelNumber,
                                   2,
                                   data);

            return(SendToUT(cmd));
        }
        /// <summary>
        /// 设置时基范围(个数)- 
        /// 需要发送指令里的参数采样时间-speed
        /// 而现在用的为深度范围-scope    
        /// 所以需要转换
        /// </summary>
        /// <param name="channelNumber"></param>
        /// <param name="scope"> 深度范围 单位为微秒 </param>
        /// <param name="speed"></param>
        /// <returns></returns>
        public int SetChSampleTime(int channelNumber, double scope, double speed)
        {
            Console.WriteLine("sampletime CH:" + channelNumber.ToString()+"SCOPE:"+scope.ToString()+"speed:"+speed.ToString());
            Console.WriteLine();
            if (m_IsStartWorking)
                return -5;

            // Rejects a negative quotient or a scope above 3600 with -6; the channel is not range
            // checked.
            if ((2 * scope / speed) < 0 || scope>3600)
            {
                return -6;
            }

            byte[] cmd;

            //float 被转换为unsigned int 型，精确到0.01us
            uint sampleTime = (uint)(2 * scope / speed * 100);

            // Example: scope 100 and speed 5.9 give 2 * 100 / 5.9 = 33.898, times 100 = 3389.8,
            // truncated to 3389 and sent as four bytes.
            byte[] data = System.BitConverter.GetBytes(sampleTime);

            cmd = UTTools.SetData(WRITE_UT,
                                   13,
                                   (byte)channelNumber,
                                   (short)data.Length,
                                   data);
            // Recorded before the send and kept even if it fails; SetChDataSize reads this value.
            m_SampleTimeList[channelNumber] = (int)sampleTime;          //记录采样时间
            return (SendToUT(cmd));
        }

        /// <summary>
        /// 设置通道TGC
        /// </summary>
        /// <param name="channelNumber">通道号</param>
        /// <param name="tgc">曲线点，格式为 时间,增益；时间,增益；</param>
        /// <returns></returns>
        public int SetChTGCCurve(int channelNumber, string tgc)
        {
            Console.WriteLine("TGC CH:" + channelNumber.ToString()+"tgc:"+tgc);
            Console.WriteLine();
            // The old curve is cleared first, so malformed input leaves only the points parsed
            // before the bad one.
            m_listTGCCurve[channelNumber].Clear();

            // An empty string stores a single (0,0) point, so SetChGain still finds a curve and
            // sends one point.
            if (tgc == "")
            {
                TGCCurve curve = new TGCCurve();
                curve.Time = 0;
                curve.Gain = 0;
                m_listTGCCurve[channelNumber].Add(curve);
                return 0;
            }
            else
            {
                //去结尾的多个分号
                tgc = tgc.TrimEnd(new char[]{';'});

                List<byte> data = new List<byte>();
                // After the trailing semicolons go, "0,0;1.5,10;" splits into "0,0" and "1.5,10";
                // an empty piece such as in "0,0;;1,2" has no comma and returns -2.
                string[] arr = tgc.Trim().Split(new char[] { ';' });

                //把每个时间点给组装到结构里面，后面发送和计算Ad8338值的时候用
                for (int i = 0; i < arr.Length; i++)
                {
                    string[] point = arr[i].Trim().Split(new char[] { ',' });
                    // Each piece must hold exactly one comma.
                    if (point.Length != 2)
                    {
                        return -2;
                    }

                    TGCCurve curve = new TGCCurve();
                    // "1.5,10" gives Time 150 (0.01 us) and Gain 10, whatever the locale.
                    // Non-numeric text is a malformed point.
                    if (!double.TryParse(point[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out curve.Time)
                        || !double.TryParse(point[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out curve.Gain))
                        return -2;
                    // 1.5 becomes 150, matching the 0.01 us unit SetCh8338Gain sends.
                    curve.Time = curve.Time * 100;       //unit is [0.01us]

                    // Points are kept in input order; nothing sorts them by time.
                    m_listTGCCurve[channelNumber].Add(curve);
                }

                // Only stores the curve; nothing is sent until the next SetChGain on this channel.
                return 0;
            }
        }

        /// <summary>
        /// 设置通道增益
        /// </summary>
        /// <param name="channelNumber"></param>
        /// <param name="gain">增益修正的相对值[0,59.9],最小值为0，根据以前TGC曲线最低点修正*********</param>
        /// <returns></returns>
        public int SetChGain(int channelNumber, double gain)
        {
            Console.WriteLine("gain CH:" + channelNumber.ToString()+"gain:"+gain.ToString());
            Console.WriteLine();
            double minTGC = 0;      //记录增益曲线上最低点的增益值
            double maxTGC = 0;      //记录增益曲线上最高点的增益值

            //四舍五入，取小数后1位
            gain = Math.Round(gain, 1);

            //记录增益曲线上最低点和最高点的增益值
            if (m_listTGCCurve[channelNumber].Count > 0)
            {
                minTGC = m_listTGCCurve[channelNumber][0].Gain;
                maxTGC = m_listTGCCurve[channelNumber][0].Gain;
                for (int i = 1; i < m_listTGCCurve[channelNumber].Count; i++)
                {
                    if (m_listTGCCurve[channelNumber][i].Gain < minTGC)
                        minTGC = m_listTGCCurve[channelNumber][i].Gain;
                    if (m_listTGCCurve[channelNumber][i].Gain > maxTGC)
                        maxTGC = m_listTGCCurve[channelNumber][i].Gain;
                }
            }
            else                                    //尚未进行增益调节和校正
            {
                // -6 when the channel has no curve points, such as before SetChTGCCurve or after
                // it failed on its first point.
                return -6;
            }

            //计算出增益曲线原有的最大增益+设定增益[minGain,maxGain]
            double TGCMinGain = gain + minTGC;
            double TGCMaxGain = gain + maxTGC;

            // The gain was rounded to one decimal, so 3.46 becomes 3.5, and that value is added to
            // every curve point.
            return SetCh8338Gain(channelNumber, gain);
        }

        /// <summary>
        /// 设置缓存结构
        /// </summary>
        /// <param name="channelNumber"></param>
        /// <param name="gain"></param>
        /// <returns></returns>
        private int SetCh8338Gain(int channelNumber, double gain)
        {
            //准备缓存字节流
            List<byte> buff = new List<byte>();

            //准备[字节0-1 相对起始增益曲线点 时间 , 单位1[0.01us]   2件曲线点 时间 ,2 dB  4件  6件]
            for (int i = 0; i < m_listTGCCurve[channelNumber].Count; i++)
            {
                // The time is truncated to UInt16 in 0.01 us units, so it covers up to 655.35 us.
                UInt16 tgcTime = (UInt16)(m_listTGCCurve[channelNumber][i].Time);              //unit is [0.01us]
                // The same gain offset is added to each point of the stored curve.
                double tgcGain = m_listTGCCurve[channelNumber][i].Gain + gain;

                // Example: point gain 10 plus gain 5.5 gives 15.5, times 100 gives 1550, sent as
                // Int16 1550 after a two-byte time.
                tgcGain = Math.Round(tgcGain * 100, 1);
                Int16 tgcGain2 = (Int16)tgcGain;

                buff.AddRange(BitConverter.GetBytes(tgcTime));
                buff.AddRange(BitConverter.GetBytes(tgcGain2));
            }

            byte[] totalBuf;
            totalBuf = buff.ToArray();

            byte[] cmd;
            // Each point adds four bytes, so three points give a 12-byte payload and length 12.
            cmd = UTTools.SetData(WRITE_UT, 15, (byte)channelNumber, (short)(totalBuf.Count()), totalBuf);

            return(SendToUT(cmd));
        }

        /// <summary>
        /// 设置通道AD8338参数_filter
        /// </summary>
        /// <param name="channelNumber">通道号 [0-23]</param>
        /// <param name="filter">滤波控制 0:总线  1:30MHZ  2:70MHZ</param>
        /// <returns></returns>
        public int SetChFilter(int channelNumber, int filter)
        {
            Console.WriteLine("filter CH:" + channelNumber.ToString()+"filter:" + filter.ToString());
            Console.WriteLine();
            // Only 0, 1 and 2 are accepted; anything else returns -6.
            if (filter < 0 || filter > 2)
                return -6;

            byte[] cmd;
            //无数据内容
            //字节内容0 信号发生：0：总线控制，1：（此时总线控制无效）fpga-cap控制
            byte[] data = new byte[1];
            data[0] = (byte) filter;
            cmd = UTTools.SetData(WRITE_UT, 17, (byte)channelNumber, 1, data);

            return SendToUT(cmd);
        }

        /// <summary>
        /// 设置通道检测方式
        /// </summary>
        /// <param name="channelNumber"></param>
        /// <param name="detectionType">1：amp 2：TOF 3：TOF+FAW 4：CAP</param>
        /// <returns></returns>
        public int SetChDetectionType(int channelNumber, int detectionType)
        {
            Console.WriteLine("detec CH:" + channelNumber.ToString() + "Dec：" + detectionType.ToString());
            Console.WriteLine();
            // Type 4 cannot be selected while working and returns -2; the other types may change
            // at any time.
            if (m_IsStartWorking && detectionType == 4)
                return -2;

            if (detectionType < 1 || detectionType > 4)
                return -6;

            byte[] cmd;
            //无数据内容
            //字节内容1 CAP
            //字节内容0 发波类型1：半波，2：全波
            byte[] data = new byte[1];
            data[0] = (byte)detectionType;

            cmd = UTTools.SetData(WRITE_UT, 11, (byte)channelNumber, 1, data);

            // Recorded before sending, so it stays even if the send fails; SetChDataSize reads it.
            m_DetectionTypeList[channelNumber] = detectionType;             //记录检测类型
            return (SendToUT(cmd));
        }

        /// <summary>
        /// 设置通道发射脉冲宽度
        /// </summary>
        /// <param name="channelNumber"></param>
        /// <param name="pulseWidth">脉宽:[50,200] 50-10-20个主时钟，200-40个主时钟</param>
        /// <returns></returns>
        public int SetChPulseWidth(int channelNumber, int pulseWidth)
        {
            Console.WriteLine("pulse w CH:" + channelNumber.ToString()+"puW:"+pulseWidth.ToString());
            Console.WriteLine();
            // Whenever the last RPF was above 1500 the argument is replaced by 50.
            if (m_RPF > 1500)
                pulseWidth = 50;

            // Clamped to [50,200] before the offset, so 30 becomes 50.
            if (pulseWidth < 50)
                pulseWidth = 50;
            if (pulseWidth > 200)
                pulseWidth = 200;

            //vratio做了+30的操作，此处需要做-30的操作
            pulseWidth = pulseWidth - 30;

            byte[] cmd;
            //无数据内容
            //字节内容0 信号发生：0：总线控制，1：（此时总线控制无效）fpga-cap控制
            byte[] data = System.BitConverter.GetBytes((UInt16)pulseWidth);
            // After subtracting 30 the sent range is 20..170; 120 is sent as 90 in a two-byte
            // UInt16.
            cmd = UTTools.SetData(WRITE_UT, 18, (byte)channelNumber, 2, data);

            return SendToUT(cmd);
        }

        /// <summary>
        /// 设置一个通道一包的数据长度
        /// </summary>
        /// <param name="ch"></param>
        /// <param name="size">包数据长度 （注意：必须为4的整数）</param>
        /// <returns></returns>
        public int SetChDataSize(int ch, int size)
        {
            Console.WriteLine("dsize CH: " + ch.ToString()+"size:"+size.ToString());
            Console.WriteLine();
            if (m_IsStartWorking)
                return -5;

            List<byte> sizeList = new List<byte>();
            // Size must be a multiple of 4, else -6.
            if (size % 4 != 0)
                return -6;

            int sampleTime = m_SampleTimeList[ch];
            // Integer division: sample time 3389 and size 100 give 3389 / 400 = 8.
            int cPackPF = sampleTime / (size * 4);
            // For type 4 the size becomes the sample time rounded up to a multiple of 4, so 3389
            // becomes 3392, sent in one packet.
            if (m_DetectionTypeList[ch] == 4)
            {
                size = sampleTime;
                while (size % 4 != 0)
                {
                    size++;
                }
                cPackPF = 1;
            }

            // Eight-byte payload: size then count, each an Int32 in host byte order.
            sizeList.AddRange(BitConverter.GetBytes(size));
            sizeList.AddRange(BitConverter.GetBytes(cPackPF));

            byte[] cmd;
            byte[] data = sizeList.ToArray();
            cmd = UTTools.SetData(WRITE_UT, 8, (byte)ch, (short)data.Count(), data);
            
            // Packet sizes change only on a successful send; size 100 gives 120-byte packets,
            // while 3392 gives 3412, above 1024, so a larger receive buffer is allocated.
            if (SendToUT(cmd) == 0)
            {
                m_packSize = size + PACK_HEAD_SIZE;        //一包的长度
                m_DataSize = size;
                if (m_packSize > 1024)
                    m_revBuf = new byte[m_packSize];
                

                return 0;
            }

            return -1;
        }

        /// <summary>
        /// 使能某个通道
        /// </summary>
        /// <param name="ch"></param>
        /// <param name="enable">使能 [1,0]</param>
        /// <returns></returns>
        public int SetChEnable(int ch, int enable)
        {
            Console.WriteLine("enable CH:" + ch.ToString()+"enable:" + enable.ToString());
            Console.WriteLine();
            byte[] cmd;

            // Any int is accepted and cast to a two-byte ushort.
            byte[] data = System.BitConverter.GetBytes((ushort)enable);
            cmd = UTTools.SetData(WRITE_UT, 9, (byte)ch, 2, data);

            return SendToUT(cmd);
        }

        /// <summary>
        /// 开始工作
        /// </summary>
        /// <returns></returns>
        public int StartWork()
        {
            //在工作之前先做初始化
            ClearData();
            // Reset before the start command, so the first packet that arrives counts as 1.
            m_PackCount = 0;

            // Start command with no payload and length 0.
            byte[] cmd = UTTools.SetData(WRITE_UT, 3, 0, 0, null);

            if (SendToUT(cmd) != 0)
            {
                return -1;
            }
            
            // The working flag is set only once the start command was fully sent.
            m_IsStartWorking = true;

            return 0;
        }

        /// <summary>
        /// 停止工作
        /// </summary>
        /// <returns></returns>
        public int StopWork()
        {
            // Stop command with no payload; the flag stays set if sending fails.
            byte[] cmd = UTTools.SetData(WRITE_UT, 4, 0, 0, null);

            if (SendToUT(cmd) != 0)
            {
                return -1;
            }

            m_IsStartWorking = false;
            return 0;
        }

        /// <summary>
        /// 从线程队列中读取数据
        /// </summary>
        /// <returns></returns>
        public ConcurrentQueue<UTData> ReadData()
        {
            // Returns the live queue, not a copy, so items the caller dequeues are gone for
            // everyone; ClearData and StartWork empty this same queue.
            return m_queueUTData;
        }

        /// <summary>
        /// 清空数据缓存
        /// </summary>
        public void ClearData()
        {
            UTData data;
            // Dequeues until empty; packets the receive thread adds meanwhile may also be removed.
            while (m_queueUTData.TryDequeue(out data))
            {
            }
        }

        /// <summary>
        /// 退出thread in computer.
        /// </summary>
        /// <returns></returns>
        public int ExitRun()
        {
            // Sends command 32 with no payload and passes on SendToUT's return code.
            byte[] cmd = UTTools.SetData(WRITE_UT, 32, 0, 0, null);

            return SendToUT(cmd);
        }
        #region debug
        /// <summary>
        /// SaveDetectInfo-
        /// </summary>
        /// <param name="info"></param>
        private void SaveDetectInfo(string info)
        {
            try
            {
                // Fixed log location; the directory and file are created when missing.
                string strPath = "D:\\DATA";
                string strFile = strPath + "\\ERROR_LOG.txt";

                if (!System.IO.Directory.Exists(strPath))
                {
                    System.IO.Directory.CreateDirectory(strPath);
                }

                // The file is created first, then appended as UTF-8; any exception is swallowed.
                if (!System.IO.File.Exists(strFile))
                {
                    System.IO.FileStream fs = System.IO.File.Create(strFile);
                    fs.Close();
                }

                System.IO.StreamWriter sw = new System.IO.StreamWriter(strFile, true, System.Text.Encoding.UTF8);
                sw.WriteLine(info);
                sw.Close();
            }
            catch (Exception)
            {
            }
        }
#endregion debug
        /// <summary>
        /// 最大幅度值
        /// </summary>
        private double _Grec;
        /// <summary>
        /// Written only through the P_Amp_RealTime setter; the calibration threads read it as the
        /// current measured amplitude.
        /// </summary>
        private double _Amp_RealTime;

        /// <summary>
        /// The recorded gain of the current calibration stage, updated by the calibration threads.
        /// </summary>
        public double P_Grec { get { return _Grec; } }

        public double P_Amp_RealTime { get { return _Amp_RealTime; } set { _Amp_RealTime = value; } }

        /// <summary>
        /// 开始自动增益调整
        /// </summary>
        /// <param name="gmin">增益下限</param>
        /// <param name="gmax">增益上限</param>
        /// <param name="lim_a">波幅范围上限</param>
        /// <param name="inc_g">增益调整量</param>
        public void StartAutoGain(int ch, double gmin, double gmax, double lim_a, double inc_g,bool flag,int dir)
        {
            // Parameters are stored before the thread starts because the thread reads them right
            // away.
            m_AutoGain_ch = ch;
            m_gmin = gmin;
            m_gmax = gmax;
            m_lim_a = lim_a;
            m_inc_g = inc_g;

            m_isStart = true;
            // dir -1 selects the descending run from gmax; any other value selects the ascending
            // run from gmin.
            if(dir == -1)
                m_threadAutoGain = new Thread(new ThreadStart(this.threadAutoGain_Sub2dB));
            else
                m_threadAutoGain = new Thread(new ThreadStart(this.threadAutoGain_Add2dB));
            m_threadAutoGain.Start();
        }

        /// <summary>
        /// 停止自动增益调整
        /// </summary>
        public void StopAutoGain()
        {
            // Clears the flag so the loops leave at their next check, waits 100 ms, then aborts
            // the thread.
            if (m_isStart)
            {
                m_isStart = false;
                Thread.Sleep(100);
                m_threadAutoGain.Abort();
            }
        }

        /// <summary>
        /// 自动增益调值(负向240)（线程）
        /// </summary>
        private void threadAutoGain_Sub2dB()
        {
            double g;
            double A_real, A_diff;
            double g_old = 0, Grec_old = 0;
            double A_Need_r;
            double refAmp;
            string TestInfo = "";
            // Each stage spans 20 rows of 0.1, a total change of 2.0 in recorded gain.
            int cSteps = 20;                          //反向调节2dB
            string logFile = "";
            bool reachedLimit = false;

            // Recorded and corrected gain both start at gmax rounded to one decimal.
            _Grec = g = System.Math.Round(m_gmax, 1);
            logFile = "ad8338_" + m_AutoGain_ch.ToString() + ".txt";
            // The main table is deleted, so the descending run starts it fresh and the ascending
            // run appends afterwards.
            System.IO.File.Delete(logFile);

            SetChGain(m_AutoGain_ch, g);
            // MessageBox.Show blocks this thread until dismissed; after that it waits one more
            // second before taking the reference amplitude.
            MessageBox.Show("请调整探头位置，使波幅约为90%。请确保UT中的" + logFile + "文件已删除。 ^_^");
            Thread.Sleep(1000);

            // Amplitude measured at gmax; every later target is derived from it.
            refAmp = System.Math.Round(this._Amp_RealTime, 1);
            int cStepTotal = 0;
            while (m_isStart)
            {
                #region 获取最高增益粗校正值
                System.Console.Write("\n记录增益：" + _Grec.ToString() + " 校正增益：" + g.ToString());
                // Row format: recorded gain with one decimal, corrected gain with two, and their
                // difference, separated by tabs.
                TestInfo = string.Format("{0:F1}\t{1:F2}\t{2:F2}", _Grec, g, g - _Grec);
                // This separate file gets one row per stage, without interpolation.
                SaveCorrectGain(logFile + "_2B.txt", TestInfo, true);				//记录校正过程
                // The first stage writes its row directly; later stages write 20 interpolated rows
                // instead.
                if (cStepTotal == 0)
                    SaveCorrectGain(logFile, TestInfo, true);
                else
                {
                    // Writes 20 rows linearly between the previous and new corrected gain. For
                    // example, Grec_old 60, g_old 60 and g 57.6 give a first row of 59.9, 59.88,
                    // -0.02.
                    double dIncre = (g_old - g)/cSteps;
                    for (long i = 1; i < cSteps + 1; i++)
                    {
                        TestInfo = string.Format("{0:F1}\t{1:F2}\t{2:F2}", Grec_old - i*0.1, g_old - i*dIncre, g_old - i*dIncre - (Grec_old - i*0.1));
                        SaveCorrectGain(logFile, TestInfo, true);
                    }
                    
                }
                // cStepTotal counts 0.1 rows, so after n stages it is 20 * n.
                cStepTotal += cSteps;

                g_old = g;
                Grec_old = _Grec;

                // Recorded gain drops by 2.0 per stage, from 60.0 to 58.0 for example.
                _Grec = System.Math.Round(_Grec - 0.1*cSteps, 1);
                // Target amplitude is refAmp * 10^(-0.1 * cStepTotal / 20): refAmp 90 gives 71.5
                // after one stage and 56.8 after two.
                A_Need_r = System.Math.Round(refAmp * System.Math.Pow(10, (-0.1 * cStepTotal) / 20), 1);
                System.Console.Write("\t理论A：" + A_Need_r.ToString());

                //当理想获取的波幅低格时跳出否则会死循环
                if (_Grec <= m_gmin || g <= m_gmin)
                {
                     // Stops once the recorded or corrected gain is at or below gmin.
                     break;  
                }
                #endregion
				             
                // The 2.0 drop applies once per stage; later tries move the gain by inc_g only.
                bool firstTryDone = false;
                while (m_isStart)
                {
                    #region 获取粗增益值
                    if (!firstTryDone)
                    {
                        g = System.Math.Round(g - 0.1*cSteps, 2);         //反向，减少增益
                        firstTryDone = true;
                    }

                    SetChGain(m_AutoGain_ch, g);
                    // Waits 300 ms so the amplitude can follow the new gain before it is read.
                    System.Threading.Thread.Sleep(300);
                    A_real = System.Math.Round(this._Amp_RealTime, 1);  
                    // Accepts when the measured amplitude is from the target up to lim_a above it:
                    // target 71.5 with lim_a 1 accepts 71.5..72.5.
                    A_diff = System.Math.Round(A_real - A_Need_r, 1);
                    //如果波幅差小于1dB就退出自动校正过程
                    if (A_diff >= 0 && A_diff <= m_lim_a)
                    {
                        break;
                    }
                    // Below target raises the gain by inc_g, above target lowers it; both tests
                    // use the same A_diff, so at most one applies.
                    if (A_diff < 0)  //小于则应该增大增益
                        g = System.Math.Round(g + m_inc_g , 2);      //反向，增大增益

                    if (A_diff > m_lim_a)  //波幅高于设定值
                        g = System.Math.Round(g - m_inc_g, 2);      //反向，减少增益

                    // Reaching gmin while searching ends both loops through reachedLimit.
                    if (g <= m_gmin)
                    {
                        reachedLimit = true;
                        break;
                    }
                    #endregion
                   
                }

                if (reachedLimit)
                    break;
            }

            // Fills the remaining range down to gmin in 0.1 dB rows. For example, Grec_old 10.0 and
            // gmin 0 give n2 = 100 and rows i = 1..99.
            if (g <= m_gmin || _Grec <= m_gmin)         //补余未细校正的范围
            {
                long n2 = (long)((Grec_old - m_gmin) * 10);
                double dIncre = (g_old - m_gmin) / n2;
                for (long i = 1; i < n2; i++)
                {
                    TestInfo = string.Format("{0:F1}\t{1:F2}\t{2:F2}", Grec_old - i * 0.1, g_old - i * dIncre, g_old - i * dIncre - (Grec_old - i * 0.1));
                    SaveCorrectGain(logFile, TestInfo, true);
                }
            }

            // Reached after the loop ends normally, before the ascending run is started
            // separately.
            MessageBox.Show("负向校正完毕，请接着进行正向校正。点击‘停止’，选择‘正向调整’，再点击‘增益校正’"); 
        }

        /// <summary>
        /// Ascending counterpart: starts at gmin with about 10% amplitude, raises the recorded gain
        /// by 2.0 per stage toward gmax, and appends to the main table without deleting it.
        /// </summary>
        private void threadAutoGain_Add2dB()
        {
            double g;
            double A_real, A_diff;
            double g_old = 0, Grec_old = 0;
            double A_Need_r;
            double refAmp;
            string TestInfo = "";
            string logFile = "";
            bool reachedLimit = false;

            logFile = "ad8338_" + m_AutoGain_ch.ToString() + ".txt";
            _Grec = g = System.Math.Round(m_gmin, 1);

            SetChGain(m_AutoGain_ch, g);
            MessageBox.Show("请调整探头位置，使波幅约为10%。请确保UT中的" + logFile + "文件已删除。 ^_^");
            Thread.Sleep(1000);

            // Amplitude measured at gmin; targets grow from it.
            refAmp = System.Math.Round(this._Amp_RealTime, 1);
            int cStepTotal = 0;
            while (m_isStart)
            {
                #region 获取最高增益粗校正值
                System.Console.Write("\n记录增益：" + _Grec.ToString() + " 校正增益：" + g.ToString());
                TestInfo = string.Format("{0:F1}\t{1:F2}\t{2:F2}", _Grec, g, g - _Grec);
                // The per-stage suffix "_2dB.txt" differs from the descending run's "_2B.txt", so
                // the two runs keep separate per-stage files.
                SaveCorrectGain(logFile + "_2dB.txt", TestInfo, true);				//记录校正过程
                if (cStepTotal == 0)
                    SaveCorrectGain(logFile, TestInfo, true);
                else
                {
                    // Example: Grec_old 0, g_old 0 and g 2.4 give step 0.12 and a first row of
                    // 0.1, 0.12, 0.02.
                    double dIncre = (g - g_old) / 20;
                    for (long i = 1; i < 21; i++)
                    {
                        TestInfo = string.Format("{0:F1}\t{1:F2}\t{2:F2}", Grec_old + i * 0.1, g_old + i * dIncre, g_old + i * dIncre - (Grec_old + i * 0.1));
                        SaveCorrectGain(logFile, TestInfo, true);
                    }

                }
                cStepTotal += 20;

                g_old = g;
                Grec_old = _Grec;

                _Grec = System.Math.Round(_Grec + 2, 1);
                // Target grows as refAmp * 10^(0.1 * cStepTotal / 20): refAmp 10 gives 12.6 after
                // one stage and 15.8 after two.
                A_Need_r = System.Math.Round(refAmp * System.Math.Pow(10, (0.1 * cStepTotal) / 20), 1);
                System.Console.Write("\t理论A：" + A_Need_r.ToString());

                //当理想获取的波幅高格时跳出否则会死循环
                if (_Grec >= m_gmax || g >= m_gmax)
                {
                    // Stops once the recorded or corrected gain is at or above gmax.
                    break;
                }
                #endregion

                bool firstTryDone = false;
                while (m_isStart)
                {
                    #region 获取粗增益值
                    if (!firstTryDone)
                    {
                        // Each stage's first try uses the new recorded gain itself, whereas the
                        // descending run lowers the previous corrected gain by 2.0.
                        g = _Grec;                  //正向，增加增益
                        firstTryDone = true;
                    }

                    SetChGain(m_AutoGain_ch, g);
                    System.Threading.Thread.Sleep(300);
                    A_real = System.Math.Round(this._Amp_RealTime, 1);
                    A_diff = System.Math.Round(A_real - A_Need_r, 1);
                    //如果波幅差小于1dB就退出自动校正过程
                    if (A_diff >= 0 && A_diff <= m_lim_a)
                    {
                        break;
                    }
                    if (A_diff < 0)  //小于则应该增大增益
                        g = System.Math.Round(g + m_inc_g, 2);      //增大增益

                    if (A_diff > m_lim_a)  //波幅高于设定值
                        g = System.Math.Round(g - m_inc_g, 2);      //减少增益

                    // Reaching gmax while searching ends both loops through reachedLimit.
                    if (g >= m_gmax)
                    {
                        reachedLimit = true;
                        break;
                    }
                    #endregion

                }

                if (reachedLimit)
                    break;
            }

            if (g >= m_gmax || _Grec >= m_gmax)         //补余未细校正的范围
            {
                // Fills the rest up to gmax in 0.1 rows: gmax 60 and Grec_old 50 give n2 = 100 and
                // rows i = 1..99.
                long n2 = (long)((m_gmax - Grec_old) * 10);
                double dIncre = (m_gmax - g_old) / n2;
                for (long i = 1; i < n2; i++)
                {
                    TestInfo = string.Format("{0:F1}\t{1:F2}\t{2:F2}", Grec_old + i * 0.1, g_old + i * dIncre, g_old + i * dIncre - (Grec_old + i * 0.1));
                    SaveCorrectGain(logFile, TestInfo, true);
                }
            }

            // Appends the last formatted row once more with no line break, so the file ends
            // without a newline.
            SaveCorrectGain(logFile, TestInfo, false);          //保存无换行符
            MessageBox.Show("校正完毕了哦 ^_^ \n生成了校正文件" + logFile + "，把文件拷贝到UT中，保持与main同一目录。"); 
        }

        /// <summary>
        /// 保存一个数据
        /// </summary>
        /// <param name="info"></param>
        private void SaveCorrectGain(string fileName, string info, bool newLine)
        {
            try
            {
                // Creates the file when missing, then appends as ASCII; exceptions are swallowed,
                // so a failed write just loses the row.
                if (!System.IO.File.Exists(fileName))
                {
                    System.IO.FileStream fs = System.IO.File.Create(fileName);
                    fs.Close();
                }
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fileName, true, System.Text.Encoding.ASCII);    //换行追加
                if (newLine)
                    sw.WriteLine(info);
                else
                    sw.Write(info);
                sw.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 设置UT板为校正模式
        /// </summary>
        /// <param name="mode">模式 0：检测模式 1：校正模式</param>
        /// <returns></returns>
        public int SetTestMode(int mode)
        {
            byte[] cmd;
            // Mode 0 sends command 35; any other value sends command 36.
            if (mode == 0)
                cmd = UTTools.SetData(WRITE_UT, 35, 0, 0, null);
            else
                cmd = UTTools.SetData(WRITE_UT, 36, 0, 0, null);

            if (SendToUT(cmd) == 0)
            {
                return 0;
            }

            return -1;
        }
    }
}

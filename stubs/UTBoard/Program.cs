// 替身：代替UT板及其工控机（设备，本机没有）。不是真实设备。
// 在127.0.0.1的2000端口收指令、发波形，在2001端口发状态包，只做UTInterface用到的那一侧协议。
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Rise.INF.Stubs
{
    class UTBoard
    {
        const int CH_COUNT = 24;
        const int PACK_HEAD_SIZE = 20;

        static readonly int[] m_DataSize = new int[CH_COUNT];     //每通道数据长度（指令8）
        static readonly bool[] m_Enable = new bool[CH_COUNT];     //通道使能（指令9）
        static readonly double[] m_Gain = new double[CH_COUNT];   //通道增益dB（指令15第一个点）
        static volatile bool m_IsWorking;                        //指令3开始，指令4停止
        static int m_Sent;                                       //已发包数，也是包号
        static readonly Stopwatch m_Clock = Stopwatch.StartNew();

        static void Main()
        {
            for (int i = 0; i < CH_COUNT; i++)
                m_DataSize[i] = 100;

            TcpListener cmdListener = new TcpListener(IPAddress.Loopback, 2000);
            TcpListener stateListener = new TcpListener(IPAddress.Loopback, 2001);
            cmdListener.Start();
            stateListener.Start();
            new Thread(() => ServeState(stateListener)) { IsBackground = true }.Start();
            Console.WriteLine("UT board stand-in listening on 127.0.0.1:2000 and 2001");

            while (true)
            {
                using (Socket s = cmdListener.AcceptSocket())
                {
                    s.NoDelay = true;
                    Console.WriteLine("command link open");
                    bool open = true;
                    new Thread(() => SendWaves(s, () => open)) { IsBackground = true }.Start();
                    ReadCommands(s);
                    open = m_IsWorking = false;
                    Console.WriteLine("command link closed");
                }
            }
        }

        /// <summary>
        /// 读指令帧：帧头、指令号、通道号、Int16长度、数据
        /// </summary>
        static void ReadCommands(Socket s)
        {
            byte[] head = new byte[5];
            while (ReadAll(s, head))
            {
                byte cmd = head[1], ch = head[2];
                byte[] data = new byte[BitConverter.ToInt16(head, 3)];
                if (!ReadAll(s, data))
                    return;
                Console.WriteLine("cmd={0} ch={1} data={2}", cmd, ch, BitConverter.ToString(data));

                switch (cmd)
                {
                    case 3: m_IsWorking = true; break;
                    case 4: m_IsWorking = false; break;
                    case 8: m_DataSize[ch] = BitConverter.ToInt32(data, 0); break;
                    case 9: m_Enable[ch] = BitConverter.ToUInt16(data, 0) != 0; break;
                    case 15: m_Gain[ch] = BitConverter.ToInt16(data, 2) / 100.0; break;
                    case 32: Environment.Exit(0); break;
                }
            }
        }

        static bool ReadAll(Socket s, byte[] buf)
        {
            int got = 0;
            while (got < buf.Length)
            {
                int n = s.Receive(buf, got, buf.Length - got, SocketFlags.None);
                if (n < 1)
                    return false;
                got += n;
            }
            return true;
        }

        /// <summary>
        /// 工作时每帧按通道依次发一包波形，包间隔约1ms：一个回波，峰值随增益每20dB十倍，100%为255
        /// </summary>
        static void SendWaves(Socket s, Func<bool> open)
        {
            int frame = 0;
            try
            {
                while (open())
                {
                    Thread.Sleep(10);
                    if (!m_IsWorking)
                        continue;
                    frame++;
                    for (int ch = 0; ch < CH_COUNT; ch++)
                    {
                        if (!m_Enable[ch])
                            continue;
                        byte[] pack = new byte[PACK_HEAD_SIZE + m_DataSize[ch]];
                        pack[4] = (byte)ch;
                        Buffer.BlockCopy(BitConverter.GetBytes(-frame * 2), 0, pack, 8, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(frame), 0, pack, 12, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(++m_Sent), 0, pack, 16, 4);
                        if (m_DataSize[ch] > 2)
                        {
                            double peak = Math.Min(255, Math.Round(2.55 * Math.Pow(10, m_Gain[ch] / 20)));
                            int at = PACK_HEAD_SIZE + m_DataSize[ch] / 2;
                            pack[at] = (byte)peak;
                            pack[at - 1] = pack[at + 1] = (byte)(peak / 2);
                        }
                        s.Send(pack);
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 约每秒发一个24字节状态包
        /// </summary>
        static void ServeState(TcpListener listener)
        {
            while (true)
            {
                using (Socket s = listener.AcceptSocket())
                {
                    try
                    {
                        while (true)
                        {
                            byte[] state = new byte[24];
                            Buffer.BlockCopy(BitConverter.GetBytes((uint)m_Clock.Elapsed.TotalSeconds), 0, state, 4, 4);
                            Buffer.BlockCopy(BitConverter.GetBytes(m_Sent), 0, state, 8, 4);
                            Buffer.BlockCopy(BitConverter.GetBytes(m_Sent), 0, state, 12, 4);
                            s.Send(state);
                            Thread.Sleep(1000);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}

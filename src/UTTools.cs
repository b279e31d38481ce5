/*
 * Builds the board's command frames: a 5-byte header of head, command, channel and a 16-bit
 * length, followed by the payload. A second helper turns an int into 4 bytes, and BitConverter
 * writes both in the machine's byte order.
 */
using System;

namespace Rise.INF
{
    /// <summary>
    /// UT指令工具
    /// </summary>
    public static class UTTools
    {
        /// <summary>
        /// 组装指令帧：帧头、指令号、通道号、数据长度（Int16，小端），然后是数据
        /// </summary>
        /// <param name="head">帧头</param>
        /// <param name="cmd">指令号</param>
        /// <param name="ch">通道号</param>
        /// <param name="length">数据长度</param>
        /// <param name="data">数据，为null时无数据内容</param>
        /// <returns></returns>
        public static byte[] SetData(byte head, byte cmd, byte ch, short length, byte[] data)
        {
            // When data is null the frame is header only but still carries length. Otherwise
            // exactly length bytes are copied, so data shorter than length makes BlockCopy throw.
            // For example, cmd 9, channel 3, length 2 and data {1,0} give head,09,03,02,00,01,00.
            int size = data == null ? 0 : length;
            byte[] buf = new byte[5 + size];
            buf[0] = head;
            buf[1] = cmd;
            buf[2] = ch;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, buf, 3, 2);
            if (data != null)
                Buffer.BlockCopy(data, 0, buf, 5, size);
            return buf;
        }

        /// <summary>
        /// int转4字节（小端）
        /// </summary>
        public static byte[] intToBytes(int value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}

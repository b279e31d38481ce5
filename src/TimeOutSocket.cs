/*
 * Opens a TCP connection to ip:port but waits at most timeoutMSec for it. On a timeout or a
 * connect error the client is still returned, unconnected, so callers must check Connected; flag
 * false skips connecting and returns null.
 */
using System;
using System.Net.Sockets;

namespace Rise.INF
{
    /// <summary>
    /// 带超时的TCP连接
    /// </summary>
    public static class TimeOutSocket
    {
        /// <summary>
        /// 尝试连接，最多等待timeoutMSec毫秒；连不上时返回未连接的TcpClient
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="timeoutMSec">超时（毫秒）</param>
        /// <param name="flag">为false时不连接，返回null</param>
        /// <returns></returns>
        public static TcpClient TryConnect(string ip, int port, int timeoutMSec, bool flag)
        {
            if (!flag)
                return null;

            TcpClient client = new TcpClient();
            try
            {
                // Wait returns false on a timeout without cancelling the connect, and a refused
                // connection shows up here as an exception that is swallowed.
                client.ConnectAsync(ip, port).Wait(timeoutMSec);
            }
            catch (Exception)
            {
            }
            return client;
        }
    }
}

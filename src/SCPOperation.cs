using Renci.SshNet;
using System;
using System.IO;

namespace Rise.INF
{
    /// <summary>
    /// Wraps one ScpClient. Put and Get each connect before the transfer and disconnect after it,
    /// whether it succeeds or fails.
    /// </summary>
    public class SCPOperation
    {
        private ScpClient ssh;

        public bool Connected
        {
            get
            {
                return ssh.IsConnected;
            }
        }

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="user"></param>
        /// <param name="pwd"></param>
        public SCPOperation(string ip, string port, string user, string pwd)
        {
            // int.Parse throws FormatException here if the port is not numeric.
            this.ssh = new ScpClient(ip, int.Parse(port), user, pwd);
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        public bool Connect()
        {
            try
            {
                // Connecting is skipped when already connected, so repeated calls are harmless.
                if (!Connected)
                    ssh.Connect();

                return true;
            }
            catch (Exception ex)
            {
                // Only the inner message is kept in the rethrown exception, not the original
                // exception.
                throw new Exception(string.Format("连接SFTP失败，原因：{0}", ex.Message));
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (ssh != null && Connected)
                    ssh.Disconnect();
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("断开SFTP失败，原因：{0}", ex.Message));
            }
        }

        /// <summary>
        /// 上传
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="remotePath"></param>
        public int Put(string localPath, string remotePath)
        {
            try
            {
                FileInfo localFile = new FileInfo(localPath);
                Connect();
                ssh.Upload(localFile, remotePath);
                Disconnect();

                // Always returns 1. Failures surface only as exceptions.
                return 1;
            }
            catch (Exception ex)
            {
                Disconnect();
                throw new Exception(string.Format("SFTP文件上传失败，原因：{0}", ex.Message));
            }
        }

        /// <summary>
        /// 下载文件夹
        /// </summary>
        /// <param name="remotePath"></param>
        /// <param name="localPath"></param>
        public void Get(string remotePath, DirectoryInfo localPath)
        {
            try
            {
                Connect();
                this.ssh.Download(remotePath, localPath);
                Disconnect();
            }
            catch (Exception ex)
            {
                Disconnect();
                throw new Exception(string.Format("SFTP文件获取失败，原因：{0}", ex.Message));
            }
        }
    }
}

using System;
using System.IO;
using Xunit;

namespace Rise.INF.Tests
{
    /// <summary>
    /// Needs the local sshd that the test command starts on 127.0.0.1:2222 with the user riseinf.
    /// </summary>
    public class SCPOperationTests
    {
        [Fact]
        public void Put_ThenGet_BringsBackTheSameBytes()
        {
            string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(local);
            // A GUID's 16 bytes differ on every run, so a remote file left over from an earlier
            // run cannot pass the comparison.
            byte[] bytes = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(local, "up.bin"), bytes);

            var scp = new SCPOperation("127.0.0.1", "2222", "riseinf", "riseinf-pw");
            Assert.Equal(1, scp.Put(Path.Combine(local, "up.bin"), "/home/riseinf/down.bin"));
            // Get writes into the given directory under the remote file's name, which is why the
            // test reads down.bin from local.
            scp.Get("/home/riseinf/down.bin", new DirectoryInfo(local));

            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(local, "down.bin")));
        }

        [Fact]
        public void Put_WithWrongPassword_ThrowsItsOwnMessage()
        {
            string local = Path.GetTempFileName();
            var scp = new SCPOperation("127.0.0.1", "2222", "riseinf", "wrong");
            Exception ex = Assert.Throws<Exception>(() => scp.Put(local, "/home/riseinf/x.bin"));
            // Only the start of the message is compared: the upload-failure message wraps the
            // connect-failure message, and the server's own reason comes after it.
            Assert.StartsWith("SFTP文件上传失败，原因：连接SFTP失败，原因：", ex.Message);
        }
    }
}

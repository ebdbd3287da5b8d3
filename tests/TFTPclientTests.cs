/*
 * Drives the TFTP client end to end. Each test writes files into a temporary folder, downloads
 * them through the helper and checks the bytes, the per-block progress events and the error
 * messages. xUnit creates a fresh instance per test, so every test starts its own server, which
 * Dispose kills before removing the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TFTPlib;
using Xunit;

// Each test runs against a real in.tftpd on a free loopback port, serving a world-readable folder.
public class TFTPclientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly int _port = freeUdpPort();
    private readonly Process _server;

    public TFTPclientTests()
    {
        // in.tftpd serves as user nobody.
        File.SetUnixFileMode(_dir, (UnixFileMode) Convert.ToInt32("755", 8));
        // -L keeps in.tftpd in the foreground instead of detaching, so the started process is the
        // server itself and Kill in Dispose stops it.
        _server = Process.Start("/usr/sbin/in.tftpd", "-L -s " + _dir + " -a 127.0.0.1:" + _port);
        string listening = "0100007F:" + _port.ToString("X4");
        for (int i = 0; i < 50 && !File.ReadAllText("/proc/net/udp").Contains(listening); i++)
        {
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        _server.Kill(true);
        _server.WaitForExit();
        Directory.Delete(_dir, true);
    }

    private static int freeUdpPort()
    {
        using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            // Port 0 lets the OS pick a free port, which is released again when the socket is
            // disposed.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint) socket.LocalEndPoint).Port;
        }
    }

    private string path(string name)
    {
        return Path.Combine(_dir, name);
    }

    // Downloads remoteFile into local.bin and returns the progress events as (block, bytes in block).
    private List<(int, int)> download(string remoteFile, int port, int timeoutSecs, out int bytesTransmitted)
    {
        List<(int, int)> blocks = new List<(int, int)>();
        TFTPclient client = new TFTPclient();
        client.TFTPtransferBytesEvent += (sender, e) => blocks.Add((e.BlockNum, e.BytesInBlock));
        client.connect("127.0.0.1", TFTPtransferMode.modeType.Binary, port, timeoutSecs);
        try
        {
            client.getFile(remoteFile, path("local.bin"));
            bytesTransmitted = client.bytesTransmitted;
        }
        finally
        {
            // close runs even when getFile throws, and the exception still reaches the caller for
            // the failure test to inspect.
            client.close();
        }
        return blocks;
    }

    [Fact]
    public void downloadsFileOfManyBlocksWhole()
    {
        byte[] content = Enumerable.Range(0, 200000).Select(i => (byte) (i % 251)).ToArray();
        File.WriteAllBytes(path("big.bin"), content);

        List<(int, int)> blocks = download("big.bin", _port, 3, out int bytesTransmitted);

        Assert.Equal(content, File.ReadAllBytes(path("local.bin")));
        Assert.Equal(content.Length, bytesTransmitted);
        // 200000 bytes in 512-byte blocks give 390 full blocks and a 391st of 320 bytes, which
        // ends the transfer.
        Assert.Equal(Enumerable.Range(1, 391), blocks.Select(b => b.Item1));
    }

    [Fact]
    public void fileOfWholeBlocksEndsOnEmptyBlock()
    {
        File.WriteAllBytes(path("even.bin"), new byte[1024]);

        List<(int, int)> blocks = download("even.bin", _port, 3, out _);

        // A transfer ends on a block shorter than 512 bytes, so a 1024-byte file needs a third,
        // empty block.
        Assert.Equal(new[] { (1, 512), (2, 512), (3, 0) }, blocks);
        Assert.Equal(1024, new FileInfo(path("local.bin")).Length);
    }

    [Fact]
    public void failedDownloadsThrowAndKeepLocalFile()
    {
        File.WriteAllText(path("local.bin"), "old");

        Exception e = Assert.Throws<Exception>(() => download("missing.bin", _port, 3, out _));
        Assert.Equal("TFTP Server Error #1: File not found", e.Message);
        Assert.Equal("old", File.ReadAllText(path("local.bin")));
        Assert.False(File.Exists(path("local.bin.tmp")));

        // A freshly freed port has no server behind it, so with a one-second timeout the request
        // goes unanswered.
        e = Assert.Throws<Exception>(() => download("missing.bin", freeUdpPort(), 1, out _));
        Assert.Equal("Socket Error #10060 (ConnectionTimedOut)", e.Message);
    }

    [Fact]
    public void blockNumberIsBigEndian()
    {
        // Bytes 2 and 3 hold the block number high byte first: 0x42 * 256 + 0x64 = 16896 + 100 =
        // 16996.
        Assert.Equal(16996, new TFTPpacketData(new byte[] { 0, 3, 0x42, 0x64 }, 4).blockNum);
    }
}

using System.IO;
using System.Net;
using System.Net.Sockets;
using Oblelix;
using Xunit;

public class HDLCCommTests{
    static (TcpClient, TcpClient) Pair(){
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = listener.AcceptTcpClient();
        listener.Stop();
        return (client, server);
    }

    [Fact]
    public void SendWritesOneStuffedFrame(){
        var (client, server) = Pair();
        new HDLCComm(client).SendMessage(new byte[] { 0x01, 0x7E, 0x02, 0x7D, 0x03 });
        var expected = new byte[] { 0x7E, 0x01, 0x7D, 0x5E, 0x02, 0x7D, 0x5D, 0x03, 0x7E };
        var raw = new byte[expected.Length];
        server.GetStream().ReadExactly(raw);
        Assert.Equal(expected, raw);
    }

    [Fact]
    public void ReceiveUndoesStuffingFrameByFrameThenNullAfterClose(){
        var (client, server) = Pair();
        var sender = new HDLCComm(client);
        var receiver = new HDLCComm(server);
        var bytes = new byte[] { 0x7D, 0x5E, 0x7E, 0x5D, 0x7D, 0x7D, 0x00 };
        sender.SendMessage(bytes);
        sender.SendMessage("a~b}c");
        sender.SendMessage(new byte[0]);
        client.Close();
        Assert.Equal(bytes, ((MemoryStream)receiver.ReceiveMessage()).ToArray());
        Assert.Equal("a~b}c", new StreamReader(receiver.ReceiveMessage()).ReadToEnd());
        Assert.Equal(0, receiver.ReceiveMessage().Length);
        Assert.Null(receiver.ReceiveMessage());
    }

    [Fact]
    public void LockIsRefusedUntilUnlock(){
        var comm = new HDLCComm(Pair().Item1);
        Assert.True(comm.Lock());
        Assert.False(comm.Lock());
        comm.Unlock();
        Assert.True(comm.Lock());
    }
}

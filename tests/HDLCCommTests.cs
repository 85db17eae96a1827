/*
 * Tests run over a connected loopback TCP pair from Pair and check the exact stuffed bytes on the
 * wire, round-tripping of byte and string frames, null after the peer closes, and that only the
 * lock holder can release it, even under racing threads.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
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
        // Each frame is wrapped in 0x7E flags; 0x7E inside becomes 0x7D 0x5E and 0x7D becomes 0x7D
        // 0x5D, the byte XOR 0x20 after an escape.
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
        // The payload already holds escape-like and flag-valued bytes, so a round trip proves the
        // receiver undoes only the sender's own stuffing.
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
    public void LockIsRefusedUntilUnlockByItsHolder(){
        var comm = new HDLCComm(Pair().Item1);
        Assert.True(comm.Lock());
        var other = new Thread(comm.Unlock);
        other.Start();
        other.Join();
        // Unlock on the other thread left the lock held, and Lock by the holder itself is refused
        // too, so it is not reentrant.
        Assert.False(comm.Lock());
        comm.Unlock();
        Assert.True(comm.Lock());
    }

    [Fact]
    public async Task TwoThreadsNeverBothGetTheLock(){
        var comm = new HDLCComm(Pair().Item1);
        var got = new bool[2];
        int both = 0;
        long start = 0;
        // The barrier action runs once per phase while both threads wait, counting rounds where
        // both got the lock.
        using var barrier = new Barrier(2, _ => {
            if (got[0] && got[1]) both++;
            got[0] = got[1] = false;
            // Both threads wait for the same instant, 20 microseconds on, so their Lock calls meet.
            start = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 50000;
        });
        void Run(int i){
            for (int round = 0; round < 20000; round++){
                barrier.SignalAndWait();
                comm.Unlock();
                barrier.SignalAndWait();
                while (Stopwatch.GetTimestamp() < start) { }
                got[i] = comm.Lock();
            }
            // This extra phase lets the action score the last round.
            barrier.SignalAndWait();
        }
        await Task.WhenAll(Task.Run(() => Run(0)), Task.Run(() => Run(1)));
        Assert.Equal(0, both);
    }
}

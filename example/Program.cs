/*
 * Connects a loopback TCP pair, sends each command-line argument as a frame only if the sender's
 * lock is taken, prints one received frame per argument, then reports what ReceiveMessage returns
 * once the client closes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Oblelix;

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
var client = new TcpClient();
client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
var sender = new HDLCComm(client);
var receiver = new HDLCComm(listener.AcceptTcpClient());
if (sender.Lock()){
    foreach (string arg in args) sender.SendMessage(arg);
    sender.Unlock();
}
foreach (string arg in args)
    Console.WriteLine(new StreamReader(receiver.ReceiveMessage()).ReadToEnd());
client.Close();
Console.WriteLine("after close: " + (receiver.ReceiveMessage() == null ? "null" : "a frame"));
listener.Stop();

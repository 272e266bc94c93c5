/*
 * Runs the game server inside the test process so tests can drive it over real UDP on loopback.
 * The fixture moves into a new temporary working folder, starts a Python HTTP service for IP
 * lookups and puts its address in IPWHOIS_URL, then wakes the database runner and the server
 * runner. Client hand-encodes datagrams and, while waiting for an answer, advances the server
 * runner one frame at a time, so the server does its work on the test's own thread. Reply reads
 * fields in order through a shared cursor, so reads must match the order the server wrote them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// The scene's four components, run by the runner frame by frame in a fresh working folder,
/// with the ipwhois stand-in answering NL for 127.0.0.0/8.
/// </summary>
public class ServerFixture : IDisposable
{
    public readonly Server Server = new Server();
    public readonly Runner Databases = new Runner(new UsersDatabase(), new FeedbacksDatabase(), new LeaderboardsDatabase());
    public readonly Runner Runner;
    readonly List<Process> services = new List<Process>();

    public ServerFixture()
    {
        // This runs before either runner wakes, so anything written to relative paths during Awake
        // lands in a folder unique to this fixture.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"))).FullName);
        // The variable is set before Awake, so code that reads it at startup sees the service's
        // address.
        Environment.SetEnvironmentVariable("IPWHOIS_URL", StartIpwhois("127.0.0.0/8=NL"));
        Databases.Awake();
        Runner = new Runner(Server);
        Runner.Awake();
    }

    /// <returns>The stand-in's base address, for IPWHOIS_URL.</returns>
    public string StartIpwhois(params string[] ranges)
    {
        // Port 0 lets the OS choose a free port. The listener is stopped at once so the Python
        // process can bind that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        string folder = AppContext.BaseDirectory;
        // Walks up from the test binaries to the first folder holding stubs/ipwhois.py. If no such
        // folder exists, the path becomes null at the root and Path.Combine throws.
        while (!File.Exists(Path.Combine(folder, "stubs", "ipwhois.py")))
            folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
        ProcessStartInfo start = new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(folder, "stubs", "ipwhois.py"), port.ToString() } };
        foreach (string range in ranges)
            start.ArgumentList.Add(range);
        // The process is kept so that Dispose can kill it.
        services.Add(Process.Start(start));

        // Polls until the service accepts a TCP connection, sleeping 100 ms after each failure.
        // After 101 failed tries, about 10 s, the filter is false and the SocketException
        // propagates.
        for (int i = 0; ; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                return $"http://127.0.0.1:{port}/json/";
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A client whose connection has passed the version check.
    /// </summary>
    public Client Connect()
    {
        Client client = new Client(Runner);
        // CheckVersion is sent with an int32 0, and the server must answer with the byte 1.
        Assert.Equal(1, client.Request(ReceiveMessageType.CheckVersion, 0).Expect(ServerMessageType.CheckVersion).Byte());
        return client;
    }

    /// <summary>
    /// A client logged in as a new guest.
    /// </summary>
    public Client Guest()
    {
        Client client = Connect();
        client.User = client.Request(ReceiveMessageType.Login, ProviderType.Guest).Expect(ServerMessageType.Login).User();
        return client;
    }

    public void Dispose()
    {
        Databases.Destroy();
        foreach (Process service in services)
            service.Kill();
    }
}

/// <summary>
/// A game client over UDP on 127.0.0.1; while it waits for a reply, the runner plays frames.
/// </summary>
public class Client
{
    readonly Runner runner;
    readonly UdpClient udp = new UdpClient();
    public UserData User;

    /// <summary>
    /// Connect on a UdpClient only fixes the default peer; no packet is sent.
    /// </summary>
    public Client(Runner runner, int port = 8565)
    {
        this.runner = runner;
        udp.Connect(IPAddress.Loopback, port);
    }

    /// <summary>
    /// Sends enums and bytes as a byte, numbers little-endian, strings as an int32 byte count and UTF-8.
    /// </summary>
    public void Send(params object[] parts)
    {
        List<byte> message = new List<byte>();
        foreach (object part in parts)
        {
            switch (part)
            {
                // Convert.ToByte throws for enum values above 255. Parts of any type not listed
                // here are dropped without error.
                case Enum value: message.Add(Convert.ToByte(value)); break;
                case int value: message.AddRange(BitConverter.GetBytes(value)); break;
                case long value: message.AddRange(BitConverter.GetBytes(value)); break;
                // For example, "hé" becomes the int32 3 followed by 3 bytes.
                case string value: message.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(value))); message.AddRange(Encoding.UTF8.GetBytes(value)); break;
                case byte[] value: message.AddRange(value); break;
            }
        }
        udp.Send(message.ToArray(), message.Count);
    }

    /// <returns>The next message, or null when none came in that many frames.</returns>
    public Reply Receive(int frames = 1000)
    {
        for (int i = 0; i < frames; i++)
        {
            // The frame runs before the check, so the server can read the datagram and reply on
            // this thread. With the defaults this gives up after about 1000 × 5 ms = 5 s.
            runner.Frame();
            if (udp.Available > 0)
            {
                IPEndPoint from = null;
                return new Reply(udp.Receive(ref from));
            }
            Thread.Sleep(5);
        }
        return null;
    }

    public Reply Request(params object[] parts)
    {
        Send(parts);
        // The result is null when no reply arrives, so a chained Expect then throws
        // NullReferenceException.
        return Receive();
    }

    public void Disconnect()
    {
        // Sends an empty datagram, then plays one frame so the server can process it.
        udp.Send(new byte[0], 0);
        runner.Frame();
    }
}

public class Reply
{
    readonly byte[] data;
    /// <summary>
    /// Each read advances this cursor, and reading past the end throws.
    /// </summary>
    int index;

    public Reply(byte[] data)
    {
        this.data = data;
    }

    public Reply Expect(ServerMessageType type)
    {
        // Reading the type byte moves the cursor, so later reads start at the payload.
        Assert.Equal(type, (ServerMessageType)Byte());
        return this;
    }

    public byte Byte() { return data[index++]; }
    public int Int() { index += 4; return BitConverter.ToInt32(data, index - 4); }
    public long Long() { index += 8; return BitConverter.ToInt64(data, index - 8); }
    /// <summary>
    /// A size of 3 moves the cursor over 4 + 3 bytes.
    /// </summary>
    public string String() { int size = Int(); index += size; return Encoding.UTF8.GetString(data, index - size, size); }
    public UserData User() { index += UserData.DataSize; return UserData.Deserialize(data, index - UserData.DataSize); }
}

/// <summary>
/// Test classes marked [Collection("Server")] share one ServerFixture instance and do not run in
/// parallel with each other.
/// </summary>
[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

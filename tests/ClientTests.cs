/*
 * Drives the Client window end to end: each test opens it on an STA thread with its own message
 * loop, works its controls through Invoke, and reads what it sends to one loopback listener. The
 * static constructor runs before any test and sets up the capture device files and environment
 * that windows read on start. Tests share that listener and the saved settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SpeakerShare;
using SpeakerShare.Properties;
using Xunit;

public class ClientTests
{
    // 1000 bytes, so the file ends inside a 44100-byte read and plays again from its start.
    static readonly byte[] Sound = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
    static readonly TcpListener Server;

    static ClientTests()
    {
        // Settings go to a folder of this run's own, not the user's home.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        // mic.raw holds Sound and line.raw one byte; joined by the path separator they become two
        // capture devices, in this order.
        File.WriteAllBytes(Path.Combine(dir, "mic.raw"), Sound);
        File.WriteAllBytes(Path.Combine(dir, "line.raw"), new byte[1]);
        Environment.SetEnvironmentVariable("DIRECTSOUND_CAPTURE",
            Path.Combine(dir, "mic.raw") + Path.PathSeparator + Path.Combine(dir, "line.raw"));
        // One listener serves every test; each test that connects accepts its own connection.
        Server = new TcpListener(IPAddress.Loopback, Settings.Default.Port);
        Server.Start();
    }

    [Fact]
    public void StartListsTheDevicesAndSelectsTheSavedOne()
    {
        Settings.Default.Device = 1;
        Client client = Show();
        Assert.Equal(new[] { "mic.raw", "line.raw" }, On(client, () => Devices(client).Items.Cast<string>().ToArray()));
        Assert.Equal(1, On(client, () => Devices(client).SelectedIndex));
        Close(client);

        // There are only two devices, so saved index 2 matches none and nothing is selected.
        Settings.Default.Device = 2;
        client = Show();
        Assert.Equal(-1, On(client, () => Devices(client).SelectedIndex));
        // Connect with no device chosen starts nothing.
        client.Invoke((MethodInvoker)(() => ((Button)client.Controls["button1"]).PerformClick()));
        Thread.Sleep(1000);
        Assert.True(On(client, () => client.Controls["button1"].Enabled));
        Close(client);
    }

    [Fact]
    public void ConnectStreamsTheDeviceBytesInOrder()
    {
        Client client = Show();
        Connect(client, 0);
        using (TcpClient peer = Server.AcceptTcpClient())
        {
            // A stalled stream then makes the read throw after five seconds rather than hang the
            // test.
            peer.ReceiveTimeout = 5000;
            // More than two 44100-byte reads, so the 1000-byte file wraps many times; byte 1234
            // must equal Sound[234], which is (byte)1638, or 102.
            byte[] received = new BinaryReader(peer.GetStream()).ReadBytes(2 * 44100 + 10);
            Assert.Equal(Enumerable.Range(0, received.Length).Select(i => Sound[i % Sound.Length]), received);
            Assert.Equal("Connected", On(client, () => client.Controls["button1"].Text));
            Assert.True(On(client, () => client.Controls["button2"].Visible));
        }
        Close(client);
    }

    [Fact]
    public void ConnectSavesTheDeviceAndServerForTheNextStart()
    {
        // Values other than the ones Connect uses, so after Reload they can only have come from
        // the Connect.
        Settings.Default.Device = 0;
        Settings.Default.Host = "";
        Client client = Show();
        Connect(client, 1);
        using (TcpClient peer = Server.AcceptTcpClient())
        {
            Until(client, () => client.Controls["button1"].Text == "Connected");
        }
        Close(client);

        // Reload drops the in-memory values and rereads the saved ones.
        Settings.Default.Reload();
        client = Show();
        Assert.Equal(1, On(client, () => Devices(client).SelectedIndex));
        Assert.Equal("127.0.0.1", On(client, () => client.Controls["textBox1"].Text));
        Close(client);
    }

    [Fact]
    public void DisconnectAndClosingTheWindowEndTheStream()
    {
        Client client = Show();
        Connect(client, 0);
        using (TcpClient peer = Server.AcceptTcpClient())
        {
            Until(client, () => client.Controls["button2"].Visible);
            client.Invoke((MethodInvoker)(() => ((Button)client.Controls["button2"]).PerformClick()));
            // Drain returns only once the client has closed its end of the socket.
            Drain(peer);
            Until(client, () => client.Controls["button1"].Text == "Connect" && client.Controls["textBox1"].Enabled
                && client.Controls["comboBox1"].Enabled && !client.Controls["button2"].Visible);
        }

        // The same window connects again, so Disconnect must leave it able to stream.
        Connect(client, 0);
        using (TcpClient peer = Server.AcceptTcpClient())
        {
            Until(client, () => client.Controls["button2"].Visible);
            Close(client);
            Drain(peer);
        }
    }

    // Shows a new Client as the program does, with a message loop on a thread of its own.
    static Client Show()
    {
        Client client = null;
        var shown = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            client = new Client();
            client.Shown += delegate { shown.Set(); };
            Application.Run(client);
        });
        // Windows Forms controls need an STA thread, as Main has through its attribute.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Shown is hooked before Application.Run, so the signal cannot be missed.
        Assert.True(shown.WaitOne(10000));
        return client;
    }

    static void Close(Client client)
    {
        // Close runs on the window's thread; once the window closes, Application.Run returns and
        // that thread ends.
        client.Invoke((MethodInvoker)client.Close);
    }

    static ComboBox Devices(Client client)
    {
        return (ComboBox)client.Controls["comboBox1"];
    }

    static void Connect(Client client, int device)
    {
        client.Invoke((MethodInvoker)(() =>
        {
            Devices(client).SelectedIndex = device;
            client.Controls["textBox1"].Text = "127.0.0.1";
            ((Button)client.Controls["button1"]).PerformClick();
        }));
    }

    static T On<T>(Client client, Func<T> read)
    {
        return (T)client.Invoke(read);
    }

    static void Until(Client client, Func<bool> done)
    {
        // Polls up to 100 times at 100 ms, then asserts once more so a timeout fails.
        for (int i = 0; i < 100 && !On(client, done); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(On(client, done));
    }

    // Reads until the client ends the stream, which must happen within five seconds.
    static void Drain(TcpClient peer)
    {
        var buffer = new byte[65536];
        var watch = Stopwatch.StartNew();
        // Read returns 0 only when the client ends the stream.
        while (peer.GetStream().Read(buffer, 0, buffer.Length) > 0)
        {
            Assert.True(watch.ElapsedMilliseconds < 5000);
        }
    }
}

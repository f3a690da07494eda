/*
 * Runs the built program as a child process on a device file written for each test and plays the
 * user at its console. Commands go to its standard input, the control texts it echoes on standard
 * output are collected, and the datagrams it sends are read from a UDP socket; disposing ends the
 * process and removes the file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace bluerx2.Tests
{
    //  The built program, started as the README says on a device file written here: device 0
    //  (a1b2c3d4e501) sends the given packets, device 1 (a1b2c3d4e502) sends Warm packets and
    //  device 2 is not connectable. Datagrams go to a listener on 127.0.0.1.
    sealed class RunningPage : IDisposable
    {
        /// <summary>
        /// Warm packets carry temperature word 1000, so device 1's first value, 1000 × 0.767 = 767,
        /// stands apart from device 0's.
        /// </summary>
        public static readonly byte[] Warm = Packet(1000, 0, 1000, 16000, 100, 200, 300, 1000, 1000, 0);

        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which the constructor types into
        /// TextBox5 as the destination.
        /// </summary>
        private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly string file = Path.GetTempFileName();

        public RunningPage(IEnumerable<byte[]> packets)
        {
            File.WriteAllText(file, "a1b2c3d4e501 connectable\n" + string.Join("\n", packets.Select(Convert.ToHexString))
                + "\na1b2c3d4e502 connectable\n" + string.Join("\n", Enumerable.Repeat(Convert.ToHexString(Warm), 1000))
                + "\na1b2c3d4e503 unconnectable\n" + Convert.ToHexString(Warm) + "\n");
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "bluerx2.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["BLUERX2_DEVICES"] = file;
            process = Process.Start(start);
            // Output lines arrive on another thread, so the list is touched only under its lock;
            // the null that ends the stream is skipped.
            process.OutputDataReceived += (sender, e) =>
            {
                lock (lines) if (e.Data != null) lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
            // A missing datagram makes Receive throw after 3 s instead of hanging the test.
            udp.Client.ReceiveTimeout = 3000;
            Type("TextBox4 127.0.0.1", "TextBox5 " + ((IPEndPoint)udp.Client.LocalEndPoint).Port);
        }

        //  Seven big-endian words (temperature, acceleration, rotation rate), then the three
        //  little-endian magnetometer words.
        public static byte[] Packet(params short[] words)
        {
            var packet = new byte[20];
            for (int i = 0; i < 10; i++)
            {
                // For example, a first word of 30 becomes bytes 00 1E, and a magnetometer word of
                // 1000 is stored as E8 03.
                if (i < 7) BinaryPrimitives.WriteInt16BigEndian(packet.AsSpan(2 * i), words[i]);
                else BinaryPrimitives.WriteInt16LittleEndian(packet.AsSpan(2 * i), words[i]);
            }
            return packet;
        }

        public void Type(params string[] commands)
        {
            foreach (var command in commands) process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        //  Every text that the control has shown, in order.
        public List<string> Texts(string control)
        {
            // Matching on the name plus ": " keeps TextBlock1 from also picking up the lines of
            // TextBlock10; the prefix is then cut off.
            lock (lines) return lines.Where(l => l.StartsWith(control + ": ")).Select(l => l.Substring(control.Length + 2)).ToList();
        }

        public string Text(string control)
        {
            // A control that has never changed its text reads as empty, like the stub's initial
            // text.
            return Texts(control).LastOrDefault() ?? "";
        }

        public void Wait(Func<bool> done, int milliseconds = 5000)
        {
            // Polls every 20 ms; on timeout it fails with the whole captured output.
            for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(20))
            {
                if (clock.ElapsedMilliseconds > milliseconds) Assert.Fail("waited in vain; output:\n" + string.Join("\n", lines));
            }
        }

        public string Shows(string control, params string[] parts)
        {
            // Only the latest text counts, and it must contain every part, in any order.
            Wait(() => parts.All(Text(control).Contains));
            return Text(control);
        }

        //  Scan, Scan Stop once both devices are listed, the given presses, then Connect.
        public void Connect(params string[] presses)
        {
            Type("Button1");
            Shows("TextBlock1", "1 : [a1b2c3d4e502]");
            Type("Button2");
            Type(presses);
            Type("button6");
            Shows("TextBlock1", "Start.");
        }

        //  The count-th next datagram.
        public byte[] Receive(int count = 1)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] datagram = null;
            // The earlier count − 1 datagrams are read and dropped.
            for (int i = 0; i < count; i++) datagram = udp.Receive(ref from);
            return datagram;
        }

        public bool Pending
        {
            get { return udp.Available > 0; }
        }

        public void Drain()
        {
            while (Pending) Receive();
        }

        public byte[] ReceiveUntil(Func<byte[], bool> done)
        {
            // Gives up after 200 datagrams, and each Receive may itself wait up to 3 s.
            for (int i = 0; i < 200; i++)
            {
                var datagram = Receive();
                if (done(datagram)) return datagram;
            }
            throw new TimeoutException();
        }

        public static float[] Values(byte[] datagram)
        {
            return Encoding.ASCII.GetString(datagram).Split(',').Select(float.Parse).ToArray();
        }

        public void Dispose()
        {
            // The program otherwise runs until its standard input ends, so it is killed outright.
            process.Kill();
            udp.Dispose();
            File.Delete(file);
        }
    }
}

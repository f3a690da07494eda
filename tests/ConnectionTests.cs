/*
 * Drives the running program through its console to check scanning, choosing, connecting,
 * auto-connect, stop and restart, and the watchdog. Device 0 sends Cool packets with temperature
 * word 30 and device 1 sends Warm ones with 1000, so a first value of 1000 × 0.767 = 767 shows
 * that device 1 is connected.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace bluerx2.Tests
{
    public class ConnectionTests
    {
        private static readonly byte[] Cool = RunningPage.Packet(30, 0, 1000, 16000, 100, 200, 300, 1000, 1000, 0);

        [Fact]
        public void StartShowsTheXamlTextsAndAnswersScan()
        {
            using var page = new RunningPage(Enumerable.Repeat(Cool, 1));
            page.Shows("textBlock2", "Device");
            page.Shows("TextBox4", "127.0.0.1");
            page.Type("Button1");
            page.Shows("TextBlock1", "Starting device watcher...", "[a1b2c3d4e501]");
        }

        [Fact]
        public void ScanListsEachConnectableDeviceOnceAndADisabledConnectDoesNothing()
        {
            using var page = new RunningPage(Enumerable.Repeat(Cool, 1));
            page.Type("button6", "Button1");
            page.Shows("TextBlock1", "1 : [a1b2c3d4e502]");
            Thread.Sleep(1000);
            // After a second of advertisements every 250 ms, each connectable address is still
            // listed once and the unconnectable a1b2c3d4e503 never is, and the early button6 press
            // added no Start. line.
            Assert.Equal("Starting device watcher... | 0 : [a1b2c3d4e501] | 1 : [a1b2c3d4e502]", page.Text("TextBlock1"));
        }

        [Fact]
        public void ScanStopBoundsTheChoiceToTheListedDevices()
        {
            using var page = new RunningPage(Enumerable.Repeat(Cool, 1));
            page.Type("Button1");
            page.Shows("TextBlock1", "1 : [a1b2c3d4e502]");
            // The text box echoes only changes, so the sequence 0, 1, 0, 1 from three raises and
            // three lowers shows the choice stopping at 1 and at 0 with two devices listed.
            page.Type("Button2", "button5", "button5", "button5", "button4", "button4", "button4", "button5");
            page.Shows("TextBlock1", "watcher.Stop.");
            page.Wait(() => page.Texts("TextBox1").Count >= 4);
            Assert.Equal(new[] { "0", "1", "0", "1" }, page.Texts("TextBox1").Take(4));
        }

        [Fact]
        public void ConnectStreamsTheChosenDevice()
        {
            using var page = new RunningPage(Enumerable.Repeat(Cool, 1000));
            page.Connect("button5");
            Assert.Equal(1000 * 0.767, RunningPage.Values(page.Receive(10))[0], 0.01);
        }

        [Fact]
        public void AutoConnectConnectsTheDeviceOfTheTypedAddressAlsoOnceAScanListedIt()
        {
            using var page = new RunningPage(Enumerable.Repeat(Cool, 1000));
            page.Type("TextBox3 a1b2c3d4e502", "Button3");
            page.Shows("TextBlock1", "1 : [a1b2c3d4e502] | Start.");
            Assert.Equal(1000 * 0.767, RunningPage.Values(page.Receive(10))[0], 0.01);
            page.Type("button7", "Button1");
            page.Wait(() => page.Text("TextBlock1") == "Starting device watcher... | 0 : [a1b2c3d4e501] | 1 : [a1b2c3d4e502]");
            page.Type("Button3");
            page.Shows("TextBlock1", "1 : [a1b2c3d4e502] | Start.");
        }

        [Fact]
        public void WatchdogReconnectsAQuietDevice()
        {
            using var page = new RunningPage(Enumerable.Repeat(Cool, 5));
            page.Connect();
            // Device 0 stops after five packets, so a second Start. line means the program
            // reconnected it, and the sixth datagram then needs the resent packets.
            page.Wait(() => Regex.Matches(page.Text("TextBlock1"), "Start\\.").Count >= 2);
            page.Receive(6);
        }

        [Fact]
        public void StopSilencesTheDeviceAndReStartResumesIt()
        {
            using var page = new RunningPage(Enumerable.Repeat(Cool, 1000));
            page.Connect();
            page.Receive();
            page.Type("button7");
            page.Shows("TextBlock3", "Stop.");
            // The pause lets datagrams already in flight land before draining; none pending 500 ms
            // later, against one every 20 ms before, shows the device silenced.
            Thread.Sleep(200);
            page.Drain();
            Thread.Sleep(500);
            Assert.False(page.Pending);
            page.Type("button8");
            page.Shows("TextBlock3", "ReStart.");
            page.Receive();
        }
    }
}

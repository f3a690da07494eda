/*
 * Checks how the program turns a sensor packet into the fourteen values of its text datagram, how
 * the mode button switches the datagram format, and how tilt, heading and magnetometer calibration
 * come out. Each test feeds device 0 crafted packets, connects, and compares parsed values with
 * numbers worked out here within Near's tolerance.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static bluerx2.Tests.RunningPage;

namespace bluerx2.Tests
{
    public class DataTests
    {
        private static readonly byte[] Level = Packet(30, 0, 1, 16384, 100, 0, 0, 1000, 1000, 0);

        /// <summary>
        /// Scales a raw acceleration word by 2/32767: 16384 gives about 1.00003 and 1000 about
        /// 0.0610.
        /// </summary>
        private static double A(short raw)
        {
            return raw * 2 / 32767.0;
        }

        /// <summary>
        /// Scales a raw rate word by 1000/32767: 10000 gives about 305.19.
        /// </summary>
        private static double G(short raw)
        {
            return raw * 1000 / 32767.0;
        }

        private static void Near(double expected, float actual)
        {
            Assert.True(Math.Abs(expected - actual) <= 1e-4 * Math.Max(1, Math.Abs(expected)), $"expected {expected}, got {actual}");
        }

        //  Runs the packets on device 0 in phases of 32 and gives the values at the end of each.
        private static float[][] Phases(params byte[][] phases)
        {
            // Receive(32) takes the last datagram of each phase, counting one datagram per packet.
            using var page = new RunningPage(phases.SelectMany(p => Enumerable.Repeat(p, 32)));
            page.Connect();
            return phases.Select(p => Values(page.Receive(32))).ToArray();
        }

        [Fact]
        public void TextLineHoldsTheFourteenDecodedValues()
        {
            using var page = new RunningPage(Enumerable.Repeat(Packet(30, 0, 1000, 16000, 10000, -5000, 3000, 1000, 1000, 0), 100));
            page.Connect();
            var line = Encoding.ASCII.GetString(page.Receive(24)).Split(',');
            Assert.Equal(14, line.Length);
            var values = line.Select(float.Parse).ToArray();
            // The expected tilt is atan2(0.0610, 0.9766) ≈ 0.0624, and the heading for equal 1000
            // magnetometer words is 2π − atan2(1, cos 0.0624) ≈ 5.497.
            double sx = Math.Atan2(A(1000), A(16000));
            double gx = G(10000) * Math.PI / 180, gy = G(-5000) * Math.PI / 180, gz = G(3000) * Math.PI / 180;
            // The last four expected values form a unit quaternion for turning at the measured
            // rate over 0.02 s, the stub's packet interval: the cosine of half the angle, then the
            // unit axis times its sine.
            double ag = Math.Sqrt(gx * gx + gy * gy + gz * gz), half = ag * 0.02 / 2;
            double[] expected =
            {
                30 * 0.767, 0, A(1000), A(16000), G(10000), G(-5000), G(3000), sx, 0, 2 * Math.PI - Math.Atan2(1, Math.Cos(sx)),
                Math.Cos(half), gx / ag * Math.Sin(half), gy / ag * Math.Sin(half), gz / ag * Math.Sin(half)
            };
            for (int j = 0; j < 14; j++) Near(expected[j], values[j]);
        }

        [Fact]
        public void ModeTurnsTextIntoOscThenHexThenText()
        {
            using var page = new RunningPage(Enumerable.Repeat(Level, 1000));
            page.Connect();
            var text = Values(page.Receive(24));
            page.Type("button10");
            // An OSC datagram is 80 bytes: 8 for the padded address, 16 for the comma, the
            // fourteen f type tags and a padding null, then 14 big-endian floats of 4 bytes each.
            var osc = page.ReceiveUntil(d => d.Length == 80);
            Assert.Equal("/A/B/C\0\0,ffffffffffffff\0", Encoding.ASCII.GetString(osc, 0, 24));
            for (int j = 0; j < 14; j++) Assert.Equal(text[j], BinaryPrimitives.ReadSingleBigEndian(osc.AsSpan(24 + 4 * j)));
            page.Type("button10");
            page.ReceiveUntil(d => Encoding.ASCII.GetString(d) == BitConverter.ToString(Level));
            page.Type("button10");
            page.ReceiveUntil(d => d.Length != 80 && Encoding.ASCII.GetString(d).Split(',').Length == 14);
        }

        [Fact]
        public void StatusShowsTheModeAndValuesAndEmptiesEveryElevenTicks()
        {
            using var page = new RunningPage(Enumerable.Repeat(Level, 1000));
            page.Connect();
            page.Wait(() => Regex.IsMatch(page.Text("TextBlock3"), "TEXT( -?[0-9.]+){14}"));
            page.Type("button10");
            page.Wait(() => Regex.IsMatch(page.Text("TextBlock3"), "OSC( -?[0-9.]+){14}"));
            page.Type("button10");
            page.Shows("TextBlock3", "HEX " + BitConverter.ToString(Level));
            page.Wait(() => page.Texts("TextBlock3").Contains(""), 15000);
        }

        [Fact]
        public void MagCalRemovesTheMidpointsOfTheSwing()
        {
            // Packets alternate every 16 between magnetometer words (5000, 0) and (1000, -4000),
            // whose midpoint is (3000, -2000).
            var swing = Enumerable.Range(0, 320).Select(i => i / 16 % 2 == 0
                ? Packet(30, 0, 1, 16384, 100, 0, 0, 5000, 0, 500)
                : Packet(30, 0, 1, 16384, 100, 0, 0, 1000, -4000, 500));
            // The steady (4000, -1000) minus that midpoint is (1000, 1000), the same field as
            // Level, so the calibrated heading should be 7π/4.
            using var page = new RunningPage(swing.Concat(Enumerable.Repeat(Packet(30, 0, 1, 16384, 100, 0, 0, 4000, -1000, 500), 300)));
            page.Connect();
            page.Receive();
            page.Type("button9");
            Thread.Sleep(1500);
            page.Type("button9");
            Near(7 * Math.PI / 4, Values(page.Receive(400))[9]);
        }

        [Fact]
        public void TiltFaceDownAndPastTwoFifthsPi()
        {
            // The first phase lies face down with az = -16384; in the second, values[1][7] is
            // expected at π/2 − atan 0.05 ≈ 1.521, beyond 2π/5 ≈ 1.257.
            var values = Phases(Packet(30, 0, 1, -16384, 100, 0, 0, 1000, 1000, 0), Packet(30, 3277, 16384, 819, 100, 0, 0, 1000, 1000, 0));
            Near(-Math.PI, values[0][8]);
            Near(Math.PI / 2 - Math.Atan(A(819) / A(16384)), values[1][7]);
            Near(-Math.PI / 2 + Math.Atan(A(819) / A(3277)), values[1][8]);
        }

        [Fact]
        public void HeadingInEachQuadrantAndInAWeakField()
        {
            var values = Phases(Level,
                Packet(30, 0, 1, 16384, 100, 0, 0, -1000, 1000, 0),
                Packet(30, 0, 1, 16384, 100, 0, 0, -1000, -1000, 0),
                Packet(30, 0, 1, 16384, 100, 0, 0, 1000, -1000, 0),
                Packet(30, 0, 1, 16384, 100, 0, 0, -5, 0, 0));
            // Magnetometer (x, y) of (1000, 1000), (-1000, 1000), (-1000, -1000) and (1000, -1000)
            // give 7π/4, 5π/4, 3π/4 and π/4, and the weak (-5, 0) gives π.
            Assert.Equal(new[] { 7, 5, 3, 1, 4 }.Select(q => q * Math.PI / 4), values.Select(v => (double)v[9]), (e, a) => Math.Abs(e - a) < 1e-3);
        }

        [Fact]
        public void ZeroFieldAndZeroWordsLeaveTheAveragesAlone()
        {
            var values = Phases(Level,
                Packet(30, 0, 1, 16384, 100, 0, 0, 0, 0, 0),
                Packet(1000, 0, 0, 16384, 100, 0, 0, 1000, 1000, 0),
                Packet(1000, 0, 1, 0, 100, 0, 0, 1000, 1000, 0),
                Packet(1000, 0, 1, 16384, 0, 0, 0, 1000, 1000, 0));
            // An all-zero field keeps Level's heading of 7π/4. Packets with a zero in the third,
            // fourth or fifth word keep the temperature at 30 × 0.767 ≈ 23.01, though they carry
            // 1000.
            Near(7 * Math.PI / 4, values[1][9]);
            Assert.All(values, v => Near(30 * 0.767, v[0]));
        }
    }
}

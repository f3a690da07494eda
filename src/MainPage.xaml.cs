/*
 * Scans for Bluetooth LE advertisers, connects to one picked by scan index or by typed address,
 * and subscribes to notifications on a fixed GATT characteristic. Each decoded packet is forwarded
 * over UDP as comma-separated text, an OSC message or a hex dump. A notification flows from
 * OnValueChanged into convertData, which decodes twenty bytes, smooths them in ring buffers,
 * derives three angles and a quaternion step, then calls sendUdp or sendOsc as outflag selects. A
 * one-second DispatcherTimer shows the latest values and, through lscon, reconnects when no packet
 * arrived since the previous tick. The bt1f..bt10f flags gate which buttons act, so the UDP socket
 * and endpoint are created by Button3 or button6 before any connection that sends.
 */
using Windows.ApplicationModel.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Windows.UI.Xaml.Navigation;
using System.Text;
using Windows.UI.Xaml.Media;

namespace bluerx2
{
    public sealed partial class MainPage : Page
    {
        //  bluetooth
        List<string> foundDevices = new List<string>();
        /// <summary>
        /// Started by Execute; each advertisement goes to OnlewatcherReceived, and it is stopped by
        /// Button2 or as soon as the typed address is seen.
        /// </summary>
        private BluetoothLEAdvertisementWatcher lewatcher;
        private DeviceInformation[] dev;
        int n;
        int p;
        /// <summary>
        /// rxna is advanced once per notification, and rxnb is the copy lscon took at the previous
        /// tick; equal values mean no packet arrived in between.
        /// </summary>
        uint rxna = 0;
        uint rxnb = 0;
        int lsf;
        int nmax; 
        /// <summary>
        /// Index into devlist, moved by buttons 4 and 5 within 0..nmax or set to the scan index of
        /// the typed address when it is found.
        /// </summary>
        int conn;
        int mgcf;

        int outf;
        int tmf;

        // UDP Socket.
        private string remoteHost;
        private int remotePort, localPort;
        private string sendData;

        // UDP target.
        private int serverPort;
        private MainPage rootPage;
        private Socket skt;
        IPAddress serverHost;
        IPEndPoint ep;

        

        /// <summary>
        /// Drives writeData once per second, which both refreshes the display and runs the lscon
        /// link check.
        /// </summary>
        private DispatcherTimer timer1;
        /// <summary>
        /// Before this is replaced, ConnectTo detaches OnValueChanged from the previous
        /// characteristic so the old object stops feeding convertData.
        /// </summary>
        private GattCharacteristic characteristic;
        private GattDeviceServicesResult gattServicesResult;
        private BluetoothLEDevice device;
        private StreamWriter fw;

        /// <summary>
        /// Bluetooth addresses in scan order, written at the scan counter n; 256 slots.
        /// </summary>
        ulong[] devlist = new ulong[256];

        /// <summary>
        /// input receives the whole notification; sdata holds the first twenty bytes of it, which
        /// is all that convertData and the hex output use.
        /// </summary>
        byte[] input, sdata, sendBytes, sendbuf;
        /// <summary>
        /// Raw signed 16-bit channels; convertData fills only the first ten.
        /// </summary>
        short[] dl = new short[14];
        /// <summary>
        /// Fourteen output values: 0..6 are averaged scaled channels, 7..9 end up as the angles sx,
        /// sy, sz, and 10..13 are the averaged quaternion components; writeData displays them and
        /// sendOsc packs them.
        /// </summary>
        float[] sdt = new float[14];
        /// <summary>
        /// Eight-slot ring buffers, one per channel 0..9, all written at index dn and averaged as a
        /// block.
        /// </summary>
        float[] av0 = new float[8];
        float[] av1 = new float[8];
        float[] av2 = new float[8];
        float[] av3 = new float[8];
        float[] av4 = new float[8];
        float[] av5 = new float[8];
        float[] av6 = new float[8];
        float[] av7 = new float[8];
        float[] av8 = new float[8];
        float[] av9 = new float[8];
        int dn;
        /// <summary>
        /// 1 while button9 has calibration running, so convertData collects extremes instead of
        /// subtracting calx..calz.
        /// </summary>
        int calf;
        float mxmax, mxmin;
        float mymax, mymin;
        float mzmax, mzmin;
        float calx, caly, calz;
        float ax, ay, az;
        int updn;
        float sx, sy, sz;
        float pi, tmp;
        float mgx, mgy, mgz;
        float mmx, mmy, mmz;
        /// <summary>
        /// Sixteen-slot ring buffers of the angles, written at index sn and averaged each packet.
        /// </summary>
        float[] sxd = new float[16];
        float[] syd = new float[16];
        float[] szd = new float[16];
        int sn;
        float g1, g2, g3;
        float rx11, rx12, rx13;
        float rx21, rx22, rx23;
        float rx31, rx32, rx33;
        float rz11, rz12, rz13;
        float rz21, rz22, rz23;
        float rz31, rz32, rz33;
        float ry11, ry12, ry13;
        float ry21, ry22, ry23;
        float ry31, ry32, ry33;
        float rxy11, rxy12, rxy13;
        float rxy21, rxy22, rxy23;
        float rxy31, rxy32, rxy33;
        float rxyz11, rxyz12, rxyz13;
        float rxyz21, rxyz22, rxyz23;
        float rxyz31, rxyz32, rxyz33;
        float gx,gy,gz;
        float ag;
        float qw,qx,qy,qz;
        float tt;
        /// <summary>
        /// Eight-slot ring buffers of the quaternion components, written at index qn.
        /// </summary>
        float[] qwd = new float[8];
        float[] qxd = new float[8];
        float[] qyd = new float[8];
        float[] qzd = new float[8];
        int qn;
        string sdts;
        byte[] sddt, oscdt, dat;
        /// <summary>
        /// Output mode: 0 sends text over UDP, 1 sends OSC, 2 skips decoding and sends hex text.
        /// </summary>
        int outflag;
        /// <summary>
        /// A flag of 1 lets the matching button handler act; each handler rewrites the set to move
        /// between scanning, connecting and streaming.
        /// </summary>
        int bt1f, bt2f, bt3f, bt4f, bt5f;
        int bt6f, bt7f, bt8f, bt9f, bt10f;
        float szmax, szmin;
        float symax, symin;
        float u, v, w;
        /// <summary>
        /// Last magnetometer triple that was not all zero, reused whenever a packet or an average
        /// gives all zeros.
        /// </summary>
        float mxb,myb,mzb;
        string text;
        float av, az2;
        float aax,aay,aaz;
        float sy2,sz2;
        int xn;
        string connectdev;

        public MainPage()
        {
            this.InitializeComponent();

            //  bluetooth watcher.
            lewatcher = new BluetoothLEAdvertisementWatcher();
            lewatcher.Received += OnlewatcherReceived;

            //  display & link check timer.
            timer1 = new DispatcherTimer();
            // One second is also the window lscon uses: no packet within a tick triggers a
            // reconnect.
            timer1.Interval = TimeSpan.FromMilliseconds(1000);
            timer1.Tick += writeData;

            // Twenty bytes because convertData decodes exactly ten 16-bit fields.
            sdata = new byte[20];
            // 24 header bytes plus fourteen 4-byte floats give exactly 80 bytes.
            oscdt = new byte[80];
            pi = (float)Math.PI;
            // Step length multiplied by the rotation rate when convertData forms the quaternion
            // increment.
            tt = 0.02f;
            // At start only Scan (bt1f) and Connect by address (bt3f) respond.
            bt1f = 1; bt3f = 1;
        }

        public ObservableCollection<string> Items
        {
            get { return _items; }
        }
        private ObservableCollection<string> _items;

        /// <summary>
        /// Clears the found list and resets the scan counter before starting the watcher, so the
        /// indices shown in TextBlock1 restart at 0 and devlist is overwritten from slot 0.
        /// </summary>
        async void Execute()
        {
            //  get BLE devices.
            foundDevices.Clear();
            n = 0;
            lewatcher.Start();
            TextBlock1.Text = ("Starting device watcher...");
        }

        private async void OnlewatcherReceived(BluetoothLEAdvertisementWatcher w, BluetoothLEAdvertisementReceivedEventArgs btAdv)
        {
            //  check RSSI(dB).
            if (btAdv.RawSignalStrengthInDBm <= 0)
            {
                // The list, devlist and TextBlock1 are changed on the UI dispatcher because text
                // blocks must be updated from the UI thread.
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    // Skips advertisement types whose name contains UnConnectable and addresses
                    // already listed, so each connectable address gets one index. Addresses are
                    // kept as lowercase hex without separators or leading zeros, e.g.
                    // 0xA1B2C3D4E5F6 becomes a1b2c3d4e5f6.
                    if (btAdv.AdvertisementType.ToString().LastIndexOf("UnConnectable") < 0 && !foundDevices.Contains(btAdv.BluetoothAddress.ToString("x")))
                    {

                        foundDevices.Add(btAdv.BluetoothAddress.ToString("x"));
                        devlist[n] = btAdv.BluetoothAddress;
                        TextBlock1.Text += ("\n" + n.ToString() + " : " + string.Format("[{0}]", btAdv.BluetoothAddress.ToString("x")));
                        // The typed address in connectdev must match that exact form to trigger a
                        // connection; after Button1 it is null and no string equals it, so
                        // scanning never connects on its own.
                        if (btAdv.BluetoothAddress.ToString("x") == connectdev)
                        {
                            // ConnectTo reads devlist[n] before its first await, so it opens this
                            // entry even though n is incremented right after this block.
                            lewatcher.Stop();
                            conn = n;
                            ConnectTo();
                        }
                        // devlist has 256 slots, so n counts at most that many distinct devices
                        // per scan.
                        n++;
                    }
                });
            }

        }

        /// <summary>
        /// Tears down any previous subscription and device, opens the device at devlist[n], takes
        /// the first service and the first characteristic matching the fixed UUIDs, and enables
        /// notifications on it.
        /// </summary>
        private async void ConnectTo()
        {

            if (characteristic != null) characteristic.ValueChanged -= OnValueChanged;
            if (device != null) device.Dispose();
            device = await BluetoothLEDevice.FromBluetoothAddressAsync(devlist[n]);
            gattServicesResult = await device.GetGattServicesForUuidAsync(new Guid("{6E400001-B5A3-F393-E0A9-E50E24DCCA9E}"));
            // The timer is paused while the characteristic is set up and restarted once
            // notifications are enabled, so the link check only runs against a subscribed
            // characteristic.
            timer1.Stop();
            await gattServicesResult.Services[0].GetCharacteristicsForUuidAsync(new Guid("{6E400003-B5A3-F393-E0A9-E50E24DCCA9E}"));
            characteristic = (await gattServicesResult.Services[0].GetCharacteristicsForUuidAsync(new Guid("{6E400003-B5A3-F393-E0A9-E50E24DCCA9E}"))).Characteristics[0];
            characteristic.ValueChanged += OnValueChanged;
            // Writing Notify to the client configuration descriptor is what makes the device start
            // sending; without it ValueChanged never fires.
            await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            timer1.Start();
            TextBlock1.Text += ("\nStart.");
        }

        /// <summary>
        /// Runs for every notification from the subscribed characteristic. Each packet must hold at
        /// least 20 bytes, because exactly the first 20 are copied into sdata. convertData() then
        /// decodes them and sends the result.
        /// </summary>
        private async void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // A DataReader over the notification buffer; UnconsumedBufferLength sizes input to the
            // full payload.
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            input = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(input);
            for (int j = 0; j < 20; j++)
            {
                sdata[j] = input[j];
            }
            // Wraps from 10001 back to 1 so the counter stays bounded; lscon only compares it for
            // equality, so the wrap does not matter.
            rxna++;
            if (rxna > 10000) rxna = 1;

            //  convert binary to flostring.
            convertData();
        }

        //  Display Data.  
        private async void writeData(object sender, object e)
        {
            // Prefixes each display line with the current mode, or magcal while calibration is
            // running.
            if (calf == 1)
            {
                TextBlock3.Text += ("\nmagcal");
            }
            else if (outflag == 0 && calf == 0)
            {
                TextBlock3.Text += ("\nTEXT");
            }
            else if (outflag == 1 && calf == 0)
            {
                TextBlock3.Text += ("\nOSC");
            }
            else if (outflag == 2 && calf == 0)
            {
                TextBlock3.Text += ("\nHEX");
            }

            //  disp to textblock.
            if (outflag == 0 || outflag == 1)
            {
                // Each value is floored to two decimals, e.g. 1.239 gives 1.23 and -1.231 gives
                // -1.24.
                for (int j = 0; j < 14; j++)
                {
                    TextBlock3.Text += (" " + (Math.Floor(sdt[j] * 100) / 100).ToString());
                }
            }
            else if (outflag == 2)
            {
                TextBlock3.Text += (" " + BitConverter.ToString(sdata));
            }
            // The block is wiped once the tick counter passes 10, so it never grows without bound;
            // lscon then runs on every tick.
            p++;
            if (p > 10)
            {
                p = 0;
                TextBlock3.Text = ("");
            }

            //  check convalid & Reconnect.
            lscon();
        }

        //  send UDP packet.  
        private async void sendUdp()
        {
            // sdts is the text convertData built just before calling this, sent as one ASCII
            // datagram to ep.
            sddt = Encoding.ASCII.GetBytes(sdts);
            skt.SendTo(sddt, ep);
        }

        /// <summary>
        /// Scales a signed 16-bit reading to about ±2: x times 2 over 32767, e.g. 16384 gives about
        /// 1.0 and -32768 gives about -2.0. The product is formed in int, so it cannot overflow.
        /// </summary>
        float atof(short x)
        {
            float y= 0;
            if (x < 65536 && x >= 32768)
            {
                y = -1 * (65535 - x) * 2 / (float)32767;
            }
            else
            {
                y = x * 2 / (float)32767;
            }
            return y;
        }

        /// <summary>
        /// Same scaling with a range of about ±1000. Its result is converted to radians in
        /// convertData() (g1..g3), so it is read as degrees per second.
        /// </summary>
        float ntof(short x)
        {
            float y = 0;
            if (x <65536 && x >= 32768)
            {
                y = -1 * (65535 - x) * 1000 / (float)32767;
            }
            else
            {
                // e.g. 3277 gives about 100.0; the int product reaches at most about 32.8 million.
                y = x * 1000 / (float)32767;
            }
            return y;
        }

        /// <summary>
        /// Scales to about ±4900, e.g. 32767 gives 4900 and 6687 gives about 1000.
        /// </summary>
        float mtof(short x)
        {
            float y= 0;
            if (x < 65536 && x >= 32768)
            {
                y = -1 * (65535 - x) * 4900 / (float)32767;
            }
            else
            {
                y = x * 4900 / (float)32767;
            }
            return y;
        }

        /// <summary>
        /// Builds one OSC message in the reused buffer oscdt: address bytes, a type tag with
        /// fourteen float tags, then fourteen 4-byte floats from sdt, and sends it as a single
        /// datagram to ep.
        /// </summary>
        private async void sendOsc()
        {
            int i = 0;
            // The buffer is reused between calls, so it is zeroed first; the zero bytes after the
            // address and after the type tag serve as OSC string terminators and padding.
            for (int j = 0; j < 80; j++)
            { oscdt[j] = 0x00; }
            oscdt[0] = 0x2f; oscdt[1] = 0x41;
            oscdt[2] = 0x2f; oscdt[3] = 0x42;
            oscdt[4] = 0x2f; oscdt[5] = 0x43;
            oscdt[8] = 0x2c;
            i = 9;
            // The address and its terminator fill offsets 0..7. The type tag "," and one 'f' per
            // value fill 8..22 and its terminator 23. The 14 four-byte floats then start at offset
            // 24, big-endian.
            for (int j = 0; j < 14; j++) { oscdt[j + i] = 0x66; }
            i = 24;
            for (int j = 0; j < 14; j++)
            {
                dat = BitConverter.GetBytes(sdt[j]);
                // OSC floats are big-endian, so on a little-endian host the bytes from
                // BitConverter are reversed before copying.
                if (BitConverter.IsLittleEndian) Array.Reverse(dat);
                oscdt[i + j * 4] = dat[0];
                oscdt[i + j * 4 + 1] = dat[1];
                oscdt[i + j * 4 + 2] = dat[2];
                oscdt[i + j * 4 + 3] = dat[3];

            }
            // Sends all 80 bytes each time.
            skt.SendTo(oscdt, ep);
        }



        private void convertData()
        {
            // Fields 0..6 are read high byte first and 7..9 low byte first, e.g. bytes 0x01,0x02
            // at 0..1 give dl[0]=258, and bytes 0x02,0x01 at 14..15 also give dl[7]=258. The cast
            // to short makes values from 0x8000 up negative, e.g. 0xFFFE gives -2.
            dl[0] = (short)((sdata[0] << 8) | sdata[1]);
            dl[1] = (short)((sdata[2] << 8) | sdata[3]);
            dl[2] = (short)((sdata[4] << 8) | sdata[5]);
            dl[3] = (short)((sdata[6] << 8) | sdata[7]);

            dl[4] = (short)((sdata[8] << 8) | sdata[9]);
            dl[5] = (short)((sdata[10] << 8) | sdata[11]);
            dl[6] = (short)((sdata[12] << 8) | sdata[13]);
            dl[7] = (short)((sdata[15] << 8) | sdata[14]);
            dl[8] = (short)((sdata[17] << 8) | sdata[16]);
            dl[9] = (short)((sdata[19] << 8) | sdata[18]);


            // In hex mode all decoding, averaging and angle work is skipped.
            if (outflag != 2)
            {
                for (int j = 0; j < 14; j++) { sdt[j] = 0; }
                // Channel 0 is a plain linear scale, e.g. 1000 gives 767.
                sdt[0] = dl[0] * 0.767f;

                sdt[1] = atof(dl[1]);
                sdt[2] = atof(dl[2]);
                sdt[3] = atof(dl[3]);

                sdt[4] = ntof(dl[4]);
                sdt[5] = ntof(dl[5]);
                sdt[6] = ntof(dl[6]);

                // A magnetometer triple of all zeros is treated as absent, and the last real
                // triple is used instead.
                if (dl[7] != 0 || dl[8] != 0 || dl[9] != 0)
                {
                    sdt[7] = mtof(dl[7]);
                    sdt[8] = mtof(dl[8]);
                    sdt[9] = mtof(dl[9]);
                    mxb = sdt[7];
                    myb = sdt[8];
                    mzb = sdt[9];
                }
                else
                {
                    sdt[7] = mxb;
                    sdt[8] = myb;
                    sdt[9] = mzb;
                }


                // A sample is stored only when dl[2], dl[3] and dl[4] are all nonzero, but dn
                // advances either way, so a skipped packet leaves that slot holding its value from
                // eight packets earlier.
                if (dl[2] != 0 && dl[3] != 0 && dl[4] != 0)
                {
                    av0[dn] = sdt[0];
                    av1[dn] = sdt[1];
                    av2[dn] = sdt[2];
                    av3[dn] = sdt[3];
                    av4[dn] = sdt[4];
                    av5[dn] = sdt[5];
                    av6[dn] = sdt[6];
                    av7[dn] = sdt[7];
                    av8[dn] = sdt[8];
                    av9[dn] = sdt[9];
                }
                dn++;
                if (dn > 7) dn = 0;

                // Each of sdt[0..9] becomes the mean of its eight slots; the buffers start at
                // zero, so right after start a single sample of 8 averages to 1.
                for (int i = 0; i < 10; i++) { sdt[i] = 0; }
                for (int j = 0; j < 8; j++)
                {
                    sdt[0] += av0[j];
                    sdt[1] += av1[j];
                    sdt[2] += av2[j];
                    sdt[3] += av3[j];
                    sdt[4] += av4[j];
                    sdt[5] += av5[j];
                    sdt[6] += av6[j];
                    sdt[7] += av7[j];
                    sdt[8] += av8[j];
                    sdt[9] += av9[j];
                }
                sdt[0] /= 8;
                sdt[1] /= 8;
                sdt[2] /= 8;
                sdt[3] /= 8;
                sdt[4] /= 8;
                sdt[5] /= 8;
                sdt[6] /= 8;
                sdt[7] /= 8;
                sdt[8] /= 8;
                sdt[9] /= 8;

                // During calibration the averaged triple only widens the per-axis extremes that
                // button9 turns into offsets; otherwise the midpoints calx..calz are subtracted
                // and remembered in mxb..mzb.
                if (sdt[7] != 0 || sdt[8] != 0 || sdt[9] != 0)
                {
                    if (calf == 1)  //  magcal mode.
                    {
                        if (sdt[7] > mxmax) { mxmax = sdt[7]; }
                        if (sdt[7] < mxmin) { mxmin = sdt[7]; }
                        if (sdt[8] > mymax) { mymax = sdt[8]; }
                        if (sdt[8] < mymin) { mymin = sdt[8]; }
                        if (sdt[9] > mzmax) { mzmax = sdt[9]; }
                        if (sdt[9] < mzmin) { mzmin = sdt[9]; }
                    }
                    else
                    {
                        sdt[7] = sdt[7] - calx;
                        sdt[8] = sdt[8] - caly;
                        sdt[9] = sdt[9] - calz;
                        mxb = sdt[7];
                        myb = sdt[8];
                        mzb = sdt[9];
                    }
                }
                else
                {
                    sdt[7] = mxb;
                    sdt[8] = myb;
                    sdt[9] = mzb;
                }

                //  get sx,sy,sz (Up side find).
                ax = sdt[1];
                ay = sdt[2];
                az = sdt[3];
                updn = 0;
                // When the sensor is face down (az < 0), x and z are mirrored so the angle math
                // below always works on an upright vector. The face-down step after
                // the averaging undoes this for the pitch.
                if (az >= 0) { updn = 0; } else { updn = 1; }
                if (updn == 1)
                {
                    ax = -ax;
                    az = -az;
                }

                // az2 is sqrt(ax²+az²), the vector's length in the x–z plane, taken from the full
                // squared length minus ay².
                av = ax * ax + ay * ay + az * az;
                az2 = (float)Math.Sqrt(av - (ay * ay));

                sx = sy = sz = 0;

                // For ay>0, sx is π/2 − atan(az2/ay), e.g. ay=1, az2=1 gives π/4; for ay<0 it is
                // −π/2 − atan(az2/ay), e.g. ay=−1, az2=1 gives −π/4.
                if (ay == 0)
                {
                    if (az >= 0) { sx = 0; } else { sx = pi; }
                }
                else if (ay > 0 && az >= 0)
                {
                    sx = pi / 2 - (float)Math.Atan(az2 / ay);
                }
                else if (ay > 0 && az < 0)
                {
                    sx = pi / 2 - (float)Math.Atan(az2 / ay);
                }
                else if (ay < 0 && az < 0)
                {
                    sx = -pi / 2 - (float)Math.Atan(az2 / ay);
                }
                else if (ay < 0 && az >= 0)
                {
                    sx = -pi / 2 - (float)Math.Atan(az2 / ay);
                }
                // When sx is larger in size than 2π/5, it is recomputed with az in place of az2.
                if (Math.Abs(sx) > pi * 2 / 5)
                {
                    sx = 0;
                    if (ay == 0)
                    {
                        if (az >= 0) { sx = 0; } else { sx = pi; }
                    }
                    else if (ay > 0 && az >= 0)
                    {
                        sx = pi / 2 - (float)Math.Atan(az / ay);
                    }
                    else if (ay > 0 && az < 0)
                    {
                        sx = pi / 2 - (float)Math.Atan(az / ay);
                    }
                    else if (ay < 0 && az < 0)
                    {
                        sx = -pi / 2 - (float)Math.Atan(az / ay);
                    }
                    else if (ay < 0 && az >= 0)
                    {
                        sx = -pi / 2 - (float)Math.Atan(az / ay);
                    }
                }
                // For ax>0, sy is −π/2 + atan(az/ax), e.g. ax=1, az=1 gives −π/4; for ax<0 it is
                // π/2 + atan(az/ax); when ax is 0, sy stays 0.
                sy = 0;
                if (ax == 0)
                {
                    if (az > 0) { sy = 0; }
                }
                else if (ax > 0 && az >= 0)
                {
                    sy = -pi / 2 + (float)Math.Atan(az / ax);
                }
                else if (ax > 0 && az < 0)
                {
                    sy = -pi / 2 + (float)Math.Atan(az / ax);
                }
                else if (ax < 0 && az < 0)
                {
                    sy = pi / 2 + (float)Math.Atan(az / ax);
                }
                else if (ax < 0 && az >= 0)
                {
                    sy = pi / 2 + (float)Math.Atan(az / ax);
                }

                //  get sz (Direction find).
                mgx = sdt[7];
                mgy = sdt[8];
                mgz = sdt[9];
                tmp = mgx;
                mgx = mgy;
                mgy = tmp;
                mgz = -mgz;
                if (updn == 1)
                {
                    mgx = -mgx;
                    mgz = -mgz;
                }

                mmx = mmy = mmz = 0;
                // The tilt angles are negated only while the field is rotated back to horizontal,
                // then restored. The averaged values below keep the original sign.
                sx = -sx;
                sy = -sy;
                // Rotates the field through the tilt angles; only mmx and mmy feed the heading
                // below.
                mmx = (float)(mgx * Math.Cos(sy) - mgz * Math.Sin(sy));
                mmy = (float)(mgx * Math.Sin(sx) * Math.Sin(sy) + mgy * Math.Cos(sx) + mgz * Math.Sin(sx) * Math.Cos(sy));
                mmz = (float)(mgz * Math.Cos(sx) * Math.Sin(sy) - mgy * Math.Sin(sx) + mgz * Math.Cos(sx) * Math.Cos(sy));
                sx = -sx;
                sy = -sy;

                // For mmx>0, sz is π/2 − atan(mmy/mmx) and lies in 0..π; for mmx<0 it is 3π/2 −
                // atan(mmy/mmx) and lies in π..2π. E.g. mmx=1, mmy=0 gives π/2, and mmx=−1, mmy=0
                // gives 3π/2.
                sz = 0;
                if (mmx == 0)
                {
                    if (mmy >= 0) { sz = 0; } else { sz = pi; }
                }
                else if (mmx > 0 && mmy >= 0)
                {
                    sz = pi / 2 - (float)Math.Atan(mmy / mmx);
                }
                else if (mmx > 0 && mmy < 0)
                {
                    sz = pi / 2 - (float)Math.Atan(mmy / mmx);
                }
                else if (mmx < 0 && mmy < 0)
                {
                    sz = 1.5f * pi - (float)Math.Atan(mmy / mmx);
                }
                else if (mmx < 0 && mmy >= 0)
                {
                    sz = 1.5f * pi - (float)Math.Atan(mmy / mmx);
                }
 
                // Each angle is replaced by the plain mean of its last sixteen values.
                sxd[sn] = sx;
                syd[sn] = sy;
                szd[sn] = sz;
                sn++;
                if (sn > 15) sn = 0;
                sx = sy = sz = 0;
                for (int i = 0; i < 16; i++)
                {
                    sx += sxd[i];
                    sy += syd[i];
                    sz += szd[i];
                }
                sx /= 16;
                sy /= 16;
                sz /= 16;

                // For a face-down reading, sy is shifted by π and the mirrored ax and az are
                // restored.
                if (updn == 1) { sy += pi; ax = -ax; az = -az; }
                // Maps sy from [π, 2π) to [−π, 0), e.g. 1.2π becomes −0.8π.
                if (sy >= pi && sy < 2 * pi)
                {
                    sy -= 2 * pi;
                }

                // Degrees per second to radians per second, e.g. 90 gives π/2, about 1.571.
                g1 = sdt[4] * pi / 180;
                g2 = sdt[5] * pi / 180;
                g3 = sdt[6] * pi / 180;

                gx = g1;
                gy = g2;
                gz = g3;

                // Reverses the heading direction, e.g. π/2 becomes 3π/2; an exact 0 stays 0.
                if (sz != 0) { sz = 2 * pi - sz; }

                // From here on, slots 7..9 carry the angles, so the magnetometer values are not
                // sent.
                sdt[7] = sx; sdt[8] = sy; sdt[9] = sz;


                //  get quaternion.

                ag = (float)Math.Sqrt(gx * gx + gy * gy + gz * gz);
                // Rotation by ag·tt about the axis (gx,gy,gz)/ag: qw is cos(ag·tt/2) and the
                // vector part is the axis times sin(ag·tt/2). E.g. ag=π and tt=0.02 give a
                // half-angle of 0.01π and qw≈0.9995.
                qw = (float)Math.Cos(ag * tt / 2);
                qx = gx / ag * (float)Math.Sin(ag * tt / 2);
                qy = gy / ag * (float)Math.Sin(ag * tt / 2);
                qz = gz / ag * (float)Math.Sin(ag * tt / 2);
                // With ag=0 the divisions above yield NaN, so the vector part is reset to 0; qw is
                // already cos 0 = 1.
                if (ag == 0) { qx = 0; qy = 0; qz = 0; }

                // The sent quaternion is the componentwise mean of the last eight steps.
                qwd[qn] = qw;
                qxd[qn] = qx;
                qyd[qn] = qy;
                qzd[qn] = qz;
                qn++;
                if (qn > 7) qn = 0;

                qw = 0; qx = 0; qy = 0; qz = 0;
                for (int j = 0; j < 8; j++)
                {
                    qw += qwd[j];
                    qx += qxd[j];
                    qy += qyd[j];
                    qz += qzd[j];
                }
                qw /= 8;
                qx /= 8;
                qy /= 8;
                qz /= 8;

                sdt[10] = qw;
                sdt[11] = qx;
                sdt[12] = qy;
                sdt[13] = qz;

                sdts = "";
                for (int j = 0; j < 14; j++)
                {
                    // Every value but the last is followed by a comma.
                    if (j < 13)
                    {
                        sdts = sdts + sdt[j] + ",";
                    }
                    else
                    {
                        sdts += sdt[j];
                    }
                }
            }
            else
            {   //  Supports for driver developers.
                // Uppercase hex pairs joined by hyphens, e.g. bytes 0x01,0xAB give 01-AB.
                sdts = BitConverter.ToString(sdata);
            }

            // Modes 0 and 2 both send sdts as text; mode 1 sends the binary OSC form of sdt.
            if (outflag == 0)
            {
                sendUdp();
            }
            else if (outflag == 1)
            {  //  Send OSC
                sendOsc();
            }
            else if (outflag == 2)
            {  //  Send UDP
                sendUdp();
            }
        }

        /// <summary>
        /// Starts a fresh scan with connectdev cleared, so nothing connects automatically; a device
        /// is then picked by index after Button2.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)  //  scan BLE device.
        {
            if (bt1f == 1)
            {
                bt1f = 0;
                bt2f = 1;
                bt3f = 1;
                bt4f = 0; bt5f = 0; bt6f = 0; bt7f = 0; bt8f = 0; bt9f = 0; bt10f = 0;
                connectdev = null;
                Execute();
            }
        }

        private void Button2_Click(object sender, RoutedEventArgs e)  //  scan stop.
        {
            if (bt2f == 1)
            {
                bt1f = 1;
                bt2f = 0;
                if (n > 0) { bt4f = 1; bt5f = 1; bt6f = 1; }

                // nmax becomes the last valid scan index; the index and Connect buttons are
                // enabled only when at least one device was found.
                nmax = n - 1;

                lewatcher.Stop();

                TextBlock1.Text += ("\nwatcher.Stop.");
            }
        }

        //  connect by address.
        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            // Requires a port that parses as 0..65535 and a valid IP address; creates the UDP
            // socket and target, then scans until the address typed in TextBox3 appears and
            // connects to it.
            if (bt3f == 1 && UInt16.TryParse(TextBox5.Text, out _) && IPAddress.TryParse(TextBox4.Text, out _))
            {
                bt1f = 0;
                bt3f = 0;
                bt4f = 0; bt5f = 0; bt6f = 0;
                bt7f = 1; bt9f = 1; bt10f = 1;

                // UDP
                serverPort = Int32.Parse(TextBox5.Text);
                skt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                serverHost = IPAddress.Parse(TextBox4.Text);
                ep = new IPEndPoint(serverHost, serverPort);

                connectdev = TextBox3.Text;
                Execute();
            }
        }

        private void button4_Click(object sender, RoutedEventArgs e)
        {
            if (bt4f == 1)
            {
                conn--;
                // Keeps the chosen index at or above 0.
                if (conn < 0) conn = 0;
                TextBox1.Text = conn.ToString();
            }
        }

        private void button5_Click(object sender, RoutedEventArgs e)
        {
            if (bt5f == 1)
            {
                conn++;
                // Keeps the chosen index at or below the last scanned index.
                if (conn > nmax) conn = nmax;
                TextBox1.Text = conn.ToString();
            }
        }

        private void button6_Click(object sender, RoutedEventArgs e) //  Connect.
        {
            // Same input checks and socket setup as Button3, but it connects directly to the
            // device picked with buttons 4 and 5.
            if (bt6f == 1 && UInt16.TryParse(TextBox5.Text, out _) && IPAddress.TryParse(TextBox4.Text, out _))
            {
                bt1f = 0;
                bt3f = 0;
                bt4f = 0; bt5f = 0; bt6f = 0;
                bt7f = 1; bt9f = 1; bt10f = 1;
                serverPort = Int32.Parse(TextBox5.Text);
                skt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                serverHost = IPAddress.Parse(TextBox4.Text);
                ep = new IPEndPoint(serverHost, serverPort);

                // ConnectTo reads devlist[n], so the chosen index is copied into n first.
                n = conn;
                ConnectTo();
            }
        }

        private void button7_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer also halts lscon, which would otherwise see no new packets and
            // reconnect.
            if (bt7f == 1)
            {
                bt1f = 1;
                bt3f = 1;
                bt7f = 0;
                bt8f = 1; bt9f = 0; bt10f = 0;

                //  stop.
                timer1.Stop();

                // Writing None asks the device to stop notifying; the write is not awaited.
                characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                TextBlock3.Text += ("\nStop.");

            }
        }

        private void button8_Click(object sender, RoutedEventArgs e)
        {
            if (bt8f == 1)
            {
                bt1f = 0;
                bt7f = 1;
                bt8f = 0;
                bt9f = 1; bt10f = 1;

                //  restart.
                characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                timer1.Start();
                TextBlock3.Text += ("\nReStart.");
            }

        }

        private void button9_Click(object sender, RoutedEventArgs e)
        {
            if (bt9f == 1)
            {
                // Each press toggles calibration on or off.
                if (calf == 1) { calf = 0; } else { calf = 1; }

                if (calf == 1)
                {
                    calx = 0;
                    caly = 0;
                    calz = 0;
                    // Extremes start at ±5000, outside mtof's ±4900 range, so the first averaged
                    // sample replaces them.
                    mxmax = -5000;
                    mxmin = 5000;
                    mymax = -5000;
                    mymin = 5000;
                    mzmax = -5000;
                    mzmin = 5000;
                }
                else
                {
                    // Offsets are the midpoints of the observed ranges, e.g. max 300 and min −100
                    // give 100; if no sample arrived during calibration, ±5000 cancel to 0.
                    calx = (mxmax + mxmin) / 2;
                    caly = (mymax + mymin) / 2;
                    calz = (mzmax + mzmin) / 2;
                }
            }
        }

        private void button10_Click(object sender, RoutedEventArgs e)  //  mode change
        {
            if (bt10f == 1)
            {
                // Cycles 0 → 1 → 2 → 0.
                outflag++;
                if (outflag > 2) outflag = 0;
            }
        }

        private void button11_Click(object sender, RoutedEventArgs e)  //  mode change
        {
            if (bt10f == 1)
            {
                // Toggles between OSC and text; from hex mode it switches to OSC.
                if (outflag == 1)
                {
                    outflag = 0;
                }
                else
                {
                    outflag = 1;
                }
            }

        }

        /// <summary>
        /// Runs every tick: if rxna has not moved since the last tick, it stops the timer and
        /// reconnects to the device at index conn, and ConnectTo restarts the timer once
        /// notifications are on; otherwise it records rxna for the next comparison.
        /// </summary>
        async void lscon()
        {
            if (rxna == rxnb)  //  no data received.
            {
                timer1.Stop();
                n = conn;
                ConnectTo();
            }
            else
            {
                rxnb = rxna;
            }
        }

    }
}

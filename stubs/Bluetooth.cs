//  Stand-in for the Windows Runtime Bluetooth LE surface that src calls (the advertisement
//  watcher, the device, its GATT service and characteristic, DataReader), and for the radio and
//  the sensor devices: the radio sees the devices of the text file named by BLUERX2_DEVICES.
//  Each device is a line "<48-bit address in hex> connectable|unconnectable", followed by the
//  20-byte packets that it sends, one line of hex each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public sealed class Buffer : IBuffer
    {
        internal byte[] Bytes;
    }

    public sealed class DataReader
    {
        private byte[] bytes;
        private int read;

        public uint UnconsumedBufferLength
        {
            get { return (uint)(bytes.Length - read); }
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader { bytes = ((Buffer)buffer).Bytes };
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, read, value, 0, value.Length);
            read += value.Length;
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    //  A sensor device of the device file.
    internal sealed class Sensor
    {
        internal static readonly List<Sensor> All = Load(Environment.GetEnvironmentVariable("BLUERX2_DEVICES"));

        internal ulong Address;
        internal bool Connectable;
        internal List<byte[]> Packets = new List<byte[]>();

        private static List<Sensor> Load(string path)
        {
            var sensors = new List<Sensor>();
            foreach (var line in File.ReadAllLines(path))
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2)
                {
                    sensors.Add(new Sensor { Address = Convert.ToUInt64(words[0], 16), Connectable = words[1] == "connectable" });
                }
                else if (words.Length == 1)
                {
                    sensors[^1].Packets.Add(Convert.FromHexString(words[0]));
                }
            }
            return sensors;
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private Sensor sensor;
        private GattCharacteristic characteristic;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var sensor = Sensor.All.Find(s => s.Address == bluetoothAddress);
            return Task.FromResult(sensor == null ? null : new BluetoothLEDevice { sensor = sensor });
        }

        //  The device has one service, with one characteristic that notifies the packets.
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            var services = new List<GattDeviceService>();
            if (serviceUuid == new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E"))
            {
                characteristic ??= new GattCharacteristic { Packets = sensor.Packets };
                services.Add(new GattDeviceService { Characteristic = characteristic });
            }
            return Task.FromResult(new GattDeviceServicesResult { Services = services });
        }

        //  Closing the device ends the notifications of its characteristic.
        public void Dispose()
        {
            characteristic?.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected,
        UnConnectableUndirected
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisementType AdvertisementType { get; internal set; }
        public ulong BluetoothAddress { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private volatile int runs;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        //  While the watcher runs, every device advertises four times a second.
        public void Start()
        {
            int run = ++runs;
            Task.Run(async () =>
            {
                while (run == runs)
                {
                    foreach (var sensor in Sensor.All)
                    {
                        // The signal strength is fixed at -60 dBm here, where Windows reports the
                        // strength measured for each advertisement.
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
                        {
                            RawSignalStrengthInDBm = -60,
                            AdvertisementType = sensor.Connectable ? BluetoothLEAdvertisementType.ConnectableUndirected : BluetoothLEAdvertisementType.UnConnectableUndirected,
                            BluetoothAddress = sensor.Address
                        });
                    }
                    await Task.Delay(250);
                }
            });
        }

        public void Stop()
        {
            runs++;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify
    }

    /// <summary>
    /// Only Services is modeled here; the Windows result also carries Status and ProtocolError.
    /// </summary>
    public sealed class GattDeviceServicesResult
    {
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    /// <summary>
    /// As with the services result, Windows also gives Status and ProtocolError, which this stub
    /// leaves out.
    /// </summary>
    public sealed class GattCharacteristicsResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattDeviceService
    {
        internal GattCharacteristic Characteristic;

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            var characteristics = new List<GattCharacteristic>();
            if (characteristicUuid == new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E"))
            {
                characteristics.Add(Characteristic);
            }
            return Task.FromResult(new GattCharacteristicsResult { Characteristics = characteristics });
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public sealed class GattCharacteristic
    {
        internal List<byte[]> Packets;
        private volatile int writes;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        //  Notify makes the device send its packets from the first, one every 20 ms, then go
        //  quiet; None stops it.
        public Task WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            int write = ++writes;
            if (clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify)
            {
                Task.Run(async () =>
                {
                    foreach (var packet in Packets)
                    {
                        await Task.Delay(20);
                        if (write != writes) return;
                        ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = new Windows.Storage.Streams.Buffer { Bytes = packet } });
                    }
                });
            }
            return Task.CompletedTask;
        }
    }
}

// Stand-in for the Windows Bluetooth LE API (WinRT: Windows.Devices.Bluetooth, its GATT server, Windows.Devices.Enumeration,
// Windows.Devices.Radios, Windows.Foundation), built off Windows only. It keeps the GATT server in memory; the radio and the
// iPad are simulated:
//   BLUETOOTH_STUB_RADIO  the radio's state (On by default, e.g. Off).
//   BLUETOOTH_STUB_IPAD   a file: once the HID service advertises, a paired iPad connects, subscribes to every characteristic
//                         that notifies, reads each input report, writes the keyboard output report, then appends a line to
//                         the file for each notification it receives: the report id from the 0x2908 descriptor, the bytes in hex.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    // A buffer is a copy of the bytes here.
    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] AsBuffer(this byte[] source) { return (byte[])source.Clone(); }
    }
}

namespace System
{
    // The asynchronous operations are tasks here.
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Cancelling only ends the wait with a cancelled task and leaves the wrapped task running,
        /// whereas the real AsTask also cancels the underlying asynchronous operation.
        /// </summary>
        public static async Task<T> AsTask<T>(this Task<T> operation, CancellationToken cancellation)
        {
            var cancelled = new TaskCompletionSource<T>();
            using (cancellation.Register(() => cancelled.TrySetCanceled()))
                return await await Task.WhenAny(operation, cancelled.Task);
        }
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public sealed class Deferral
    {
        readonly Action completed;
        internal Deferral(Action completed) { this.completed = completed; }
        public void Complete() { completed(); }
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioState { Unknown, On, Off, Disabled }

    public sealed class Radio
    {
        public RadioState State { get; internal set; }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError { Success }

    public sealed class BluetoothDeviceId
    {
        internal BluetoothDeviceId(string id) { Id = id; }
        public string Id { get; }
    }

    public sealed class BluetoothAdapter
    {
        /// <summary>
        /// Both flags are fixed at true here, while on Windows they report what the adapter
        /// actually supports.
        /// </summary>
        public bool IsLowEnergySupported => true;
        public bool IsPeripheralRoleSupported => true;
        /// <summary>
        /// Always yields an adapter here, while the real call gives null on a machine without one.
        /// </summary>
        public static Task<BluetoothAdapter> GetDefaultAsync() { return Task.FromResult(new BluetoothAdapter()); }

        public Task<Radio> GetRadioAsync()
        {
            string state = Environment.GetEnvironmentVariable("BLUETOOTH_STUB_RADIO");
            return Task.FromResult(new Radio { State = string.IsNullOrEmpty(state) ? RadioState.On : (RadioState)Enum.Parse(typeof(RadioState), state, true) });
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { AssociationEndpoint }

    public sealed class DeviceInformationPairing
    {
        public bool IsPaired { get; internal set; }
    }

    public sealed class DeviceInformation
    {
        /// <summary>
        /// Always paired here, while on Windows this reflects the device's actual pairing state.
        /// </summary>
        public DeviceInformationPairing Pairing { get; } = new DeviceInformationPairing { IsPaired = true };

        // Finds the simulated iPad, the one central, paired once it has connected.
        public static Task<DeviceInformation> CreateFromIdAsync(string id, IEnumerable<string> properties, DeviceInformationKind kind)
        {
            GattSubscribedClient ipad = SimulatedIPad.Client;
            return Task.FromResult(ipad != null && ipad.Session.DeviceId.Id == id ? new DeviceInformation() : null);
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattProtectionLevel { EncryptionRequired = 2 }
    [Flags] public enum GattCharacteristicProperties { Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16 }
    public enum GattServiceProviderAdvertisementStatus { Created, Stopped, Started, StartedWithoutAllAdvertisementData = 4 }
    public enum GattCommunicationStatus { Success, Unreachable }
    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public sealed class GattServiceProviderAdvertisingParameters
    {
        public bool IsDiscoverable { get; set; }
        public bool IsConnectable { get; set; }
    }

    public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs
    {
        public BluetoothError Error { get; internal set; }
    }

    public sealed class GattServiceProviderResult
    {
        public BluetoothError Error { get; internal set; }
        public GattServiceProvider ServiceProvider { get; internal set; }
    }

    public sealed class GattServiceProvider
    {
        internal static readonly Guid HidService = new Guid("00001812-0000-1000-8000-00805f9b34fb");
        internal static readonly List<GattServiceProvider> Advertising = new List<GattServiceProvider>();
        readonly Guid uuid;
        GattServiceProvider(Guid uuid) { this.uuid = uuid; }
        public GattLocalService Service { get; } = new GattLocalService();
        public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; }
        public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs> AdvertisementStatusChanged;

        public static Task<GattServiceProviderResult> CreateAsync(Guid uuid)
        {
            // Never fails here: Error is left at Success, and the uuid is kept only to recognise
            // the HID service.
            return Task.FromResult(new GattServiceProviderResult { ServiceProvider = new GattServiceProvider(uuid) });
        }

        /// <summary>
        /// The advertising parameters are ignored here, while Windows applies discoverability and
        /// connectability to the advertisement; the status event is also raised before this method
        /// returns.
        /// </summary>
        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
        {
            lock (Advertising) Advertising.Add(this);
            Change(GattServiceProviderAdvertisementStatus.Started);
            if (uuid == HidService) SimulatedIPad.Discover();
        }

        public void StopAdvertising()
        {
            lock (Advertising) Advertising.Remove(this);
            Change(GattServiceProviderAdvertisementStatus.Stopped);
        }

        void Change(GattServiceProviderAdvertisementStatus status)
        {
            AdvertisementStatus = status;
            AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs { Error = BluetoothError.Success });
        }
    }

    public sealed class GattLocalService
    {
        internal readonly List<GattLocalCharacteristic> Characteristics = new List<GattLocalCharacteristic>();

        /// <summary>
        /// The uuid is not kept and the call always succeeds; the protection levels are stored but
        /// never enforced, unlike on Windows.
        /// </summary>
        public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid uuid, GattLocalCharacteristicParameters parameters)
        {
            var characteristic = new GattLocalCharacteristic(parameters);
            lock (Characteristics) Characteristics.Add(characteristic);
            return Task.FromResult(new GattLocalCharacteristicResult { Characteristic = characteristic });
        }
    }

    public sealed class GattLocalCharacteristicParameters
    {
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public GattProtectionLevel ReadProtectionLevel { get; set; }
        public GattProtectionLevel WriteProtectionLevel { get; set; }
        public byte[] StaticValue { get; set; }
    }

    public sealed class GattLocalDescriptorParameters
    {
        public GattProtectionLevel ReadProtectionLevel { get; set; }
        public byte[] StaticValue { get; set; }
    }

    public sealed class GattLocalCharacteristicResult
    {
        public BluetoothError Error { get; internal set; }
        public GattLocalCharacteristic Characteristic { get; internal set; }
    }

    public sealed class GattLocalDescriptorResult
    {
        public BluetoothError Error { get; internal set; }
    }

    public sealed class GattLocalCharacteristic
    {
        internal static readonly Guid ReportReference = new Guid("00002908-0000-1000-8000-00805f9b34fb");
        internal readonly GattLocalCharacteristicParameters Parameters;
        internal readonly Dictionary<Guid, byte[]> Descriptors = new Dictionary<Guid, byte[]>();
        internal GattLocalCharacteristic(GattLocalCharacteristicParameters parameters) { Parameters = parameters; }
        public IReadOnlyList<GattSubscribedClient> SubscribedClients { get; internal set; } = new GattSubscribedClient[0];
        public event TypedEventHandler<GattLocalCharacteristic, GattReadRequestedEventArgs> ReadRequested;
        public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs> WriteRequested;

        /// <summary>
        /// Only the static value is kept here, and the read protection level that Windows would
        /// enforce is ignored.
        /// </summary>
        public Task<GattLocalDescriptorResult> CreateDescriptorAsync(Guid uuid, GattLocalDescriptorParameters parameters)
        {
            lock (Descriptors) Descriptors[uuid] = parameters.StaticValue;
            return Task.FromResult(new GattLocalDescriptorResult());
        }

        public Task<GattClientNotificationResult> NotifyValueAsync(byte[] value, GattSubscribedClient client)
        {
            bool delivered = SubscribedClients.Contains(client) && SimulatedIPad.Notified(this, value);
            return Task.FromResult(new GattClientNotificationResult { Status = delivered ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable });
        }

        // A central's read: the static value, else what the ReadRequested handler answers.
        internal async Task<byte[]> Read()
        {
            if (Parameters.StaticValue != null) return Parameters.StaticValue;
            var args = new GattReadRequestedEventArgs();
            ReadRequested?.Invoke(this, args);
            return (await args.Answered()).Value;
        }

        internal async Task<bool> Write(byte[] value, GattWriteOption option)
        {
            var args = new GattWriteRequestedEventArgs(new GattWriteRequest(value, option));
            WriteRequested?.Invoke(this, args);
            return (await args.Answered()).Responded;
        }
    }

    // A request raised to the server's handler, answered when the handler returns or its deferral completes.
    public abstract class GattRequestedEventArgs<TRequest>
    {
        readonly TRequest request;
        readonly TaskCompletionSource<TRequest> completed = new TaskCompletionSource<TRequest>();
        bool deferred;
        internal GattRequestedEventArgs(TRequest request) { this.request = request; }
        public Deferral GetDeferral() { deferred = true; return new Deferral(() => completed.TrySetResult(request)); }
        public Task<TRequest> GetRequestAsync() { return Task.FromResult(request); }
        internal Task<TRequest> Answered() { return deferred ? completed.Task : Task.FromResult(request); }
    }

    public sealed class GattReadRequestedEventArgs : GattRequestedEventArgs<GattReadRequest>
    {
        internal GattReadRequestedEventArgs() : base(new GattReadRequest()) { }
    }

    public sealed class GattWriteRequestedEventArgs : GattRequestedEventArgs<GattWriteRequest>
    {
        internal GattWriteRequestedEventArgs(GattWriteRequest request) : base(request) { }
    }

    public sealed class GattReadRequest
    {
        internal byte[] Value;
        public void RespondWithValue(byte[] value) { Value = value; }
    }

    public sealed class GattWriteRequest
    {
        internal readonly byte[] Value;
        internal bool Responded;
        internal GattWriteRequest(byte[] value, GattWriteOption option) { Value = value; Option = option; }
        public GattWriteOption Option { get; }
        public void Respond() { Responded = true; }
    }

    public sealed class GattSession
    {
        internal GattSession(string id) { DeviceId = new BluetoothDeviceId(id); }
        public BluetoothDeviceId DeviceId { get; }
    }

    public sealed class GattSubscribedClient
    {
        internal GattSubscribedClient(GattSession session) { Session = session; }
        public GattSession Session { get; }
    }

    public sealed class GattClientNotificationResult
    {
        public GattCommunicationStatus Status { get; internal set; }
    }

    // The iPad: one paired central that connects as an iPad does once the HID service advertises.
    static class SimulatedIPad
    {
        static readonly string log = Environment.GetEnvironmentVariable("BLUETOOTH_STUB_IPAD");
        static readonly Dictionary<GattLocalCharacteristic, byte> reportIds = new Dictionary<GattLocalCharacteristic, byte>();
        static int discovered;
        internal static volatile GattSubscribedClient Client;

        internal static void Discover()
        {
            if (!string.IsNullOrEmpty(log) && Interlocked.Exchange(ref discovered, 1) == 0) Task.Run(Connect);
        }

        static async Task Connect()
        {
            var client = new GattSubscribedClient(new GattSession("BluetoothLE#BluetoothLE00:1a:7d:da:71:13-5c:96:9d:4e:22:01"));
            GattLocalCharacteristic[] characteristics;
            lock (GattServiceProvider.Advertising)
                characteristics = GattServiceProvider.Advertising.SelectMany(provider => provider.Service.Characteristics).ToArray();
            foreach (GattLocalCharacteristic characteristic in characteristics)
            {
                byte[] reference;
                lock (characteristic.Descriptors) characteristic.Descriptors.TryGetValue(GattLocalCharacteristic.ReportReference, out reference);
                if ((characteristic.Parameters.CharacteristicProperties & GattCharacteristicProperties.Notify) != 0)
                {
                    lock (reportIds) reportIds[characteristic] = reference == null ? (byte)0 : reference[0];
                    characteristic.SubscribedClients = new[] { client };
                }
                if (reference == null) continue;
                if (reference[1] == 1) await characteristic.Read();
                else if (reference[0] == HidReport.KeyboardId && reference[1] == 2) await characteristic.Write(new byte[1], GattWriteOption.WriteWithResponse);
            }
            Client = client;
        }

        internal static bool Notified(GattLocalCharacteristic characteristic, byte[] value)
        {
            lock (reportIds)
            {
                File.AppendAllText(log, reportIds[characteristic] + " " + BitConverter.ToString(value).Replace("-", "").ToLowerInvariant() + "\n");
                return true;
            }
        }
    }
}

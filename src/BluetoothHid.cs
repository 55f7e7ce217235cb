/*
 * Publishes this PC as a Bluetooth LE HID peripheral with keyboard and mouse input reports, a
 * keyboard output report and a battery service, and pushes encoded reports to one connected peer.
 * Create checks the adapter and radio and builds both GATT services and their characteristics; it
 * must finish before Start begins advertising them. SinglePeer finds the one device subscribed to
 * both input reports, IsPaired checks that device's pairing, and Send notifies it on the keyboard
 * or mouse characteristic. Dispose stops advertising and detaches the status handler, whose last
 * error AdvertisementError exposes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;

sealed class BluetoothHid : IDisposable
{
    const GattProtectionLevel Encrypted = GattProtectionLevel.EncryptionRequired;
    readonly GattServiceProvider           provider;
    GattServiceProvider                    battery;
    GattLocalCharacteristic                keyboard, mouse;
    /// <summary>
    /// Written by the status-changed handler and read through AdvertisementError; volatile so each
    /// read sees the latest stored value.
    /// </summary>
    volatile BluetoothError                advertisementError;

    BluetoothHid(GattServiceProvider provider)
    {
        this.provider = provider;
        provider.AdvertisementStatusChanged += AdvertisementChanged;
    }

    public GattServiceProviderAdvertisementStatus Status        => provider.AdvertisementStatus;
    public BluetoothError                         AdvertisementError => advertisementError;

    public static async Task<BluetoothHid> Create()
    {
        BluetoothAdapter adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter == null || !adapter.IsLowEnergySupported || !adapter.IsPeripheralRoleSupported)
            throw new InvalidOperationException("이 PC에서 Bluetooth LE 주변기기 모드를 사용할 수 없습니다.");
        Radio radio = await adapter.GetRadioAsync();
        // A missing radio object lets creation go on; only a radio reporting a state other than On
        // stops it.
        if (radio != null && radio.State != RadioState.On) throw new BluetoothOffException(radio.State.ToString());

        GattServiceProviderResult result = await GattServiceProvider.CreateAsync(Uuid(0x1812));
        if (result.Error != BluetoothError.Success) throw new InvalidOperationException("Bluetooth HID 서비스를 만들 수 없습니다. (" + result.Error + ")");
        var hid = new BluetoothHid(result.ServiceProvider);
        // Any failure once the provider exists disposes it before rethrowing, which also removes
        // the handler attached in the constructor.
        try
        {
            await Add(hid.provider, 0x2A4A, GattCharacteristicProperties.Read, new byte[] { 0x11, 0x01, 0x00, 0x02 });
            await Add(hid.provider, 0x2A4B, GattCharacteristicProperties.Read, HidReport.Map);
            GattLocalCharacteristic control = await Add(hid.provider, 0x2A4C, GattCharacteristicProperties.WriteWithoutResponse);
            control.WriteRequested += AcceptWrite;
            // The zero-filled arrays are what reads of each report return, sized 8 bytes for the
            // keyboard and 6 for the mouse; the third report has type 2, so it accepts writes
            // instead of notifying.
            hid.keyboard = await hid.AddReport(HidReport.KeyboardId, 1, new byte[8]);
            hid.mouse = await hid.AddReport(HidReport.MouseId, 1, new byte[6]);
            GattLocalCharacteristic output = await hid.AddReport(HidReport.KeyboardId, 2, new byte[1]);
            output.WriteRequested += AcceptWrite;

            GattServiceProviderResult batteryResult = await GattServiceProvider.CreateAsync(Uuid(0x180F));
            if (batteryResult.Error != BluetoothError.Success) throw new InvalidOperationException("Bluetooth 배터리 서비스를 만들 수 없습니다. (" + batteryResult.Error + ")");
            hid.battery = batteryResult.ServiceProvider;
            float status;
            try { status = SystemInformation.PowerStatus.BatteryLifePercent; }
            catch (NotImplementedException) { status = -1; } // Mono has no power status: the level is unknown.
            // Values outside 0 to 1, including the -1 used when power status is unavailable,
            // report 100; otherwise 0.734 becomes 73.4 and rounds to 73.
            float percent = status < 0 || status > 1 ? 100 : status * 100;
            byte level = (byte)Math.Round(percent);
            await Add(hid.battery, 0x2A19, GattCharacteristicProperties.Read, new[] { level });
        }
        catch { hid.Dispose(); throw; }
        return hid;
    }

    public void Start()
    {
        var parameters = new GattServiceProviderAdvertisingParameters {
            IsDiscoverable = true,
            IsConnectable  = true
        };
        // Needs a completed Create, since battery is only set there.
        battery.StartAdvertising(parameters);
        provider.StartAdvertising(parameters);
    }

    public void Dispose()
    {
        provider.AdvertisementStatusChanged -= AdvertisementChanged;
        provider.StopAdvertising();
        // battery is still null when Create failed before the battery service was made.
        if (battery != null) battery.StopAdvertising();
    }

    void AdvertisementChanged(GattServiceProvider sender, GattServiceProviderAdvertisementStatusChangedEventArgs args)
    {
        advertisementError = args.Error;
    }

    /// <summary>
    /// Returns the device id only when exactly one distinct device is subscribed to each input
    /// report and it is the same device; the counts are set either way. For example, keyboard {A}
    /// and mouse {B} give counts 1 and 1 but null, and two keyboards give a keyboard count of 2 and
    /// null.
    /// </summary>
    public string SinglePeer(out int keyboardCount, out int mouseCount)
    {
        var keyboards = new HashSet<string>();
        foreach (GattSubscribedClient client in keyboard.SubscribedClients) keyboards.Add(client.Session.DeviceId.Id);
        var mice = new HashSet<string>();
        foreach (GattSubscribedClient client in mouse.SubscribedClients) mice.Add(client.Session.DeviceId.Id);
        keyboardCount = keyboards.Count;
        mouseCount    = mice.Count;
        if (keyboardCount != 1 || mouseCount != 1) return null;
        // The set holds exactly one id here, so the loop body runs once.
        foreach (string id in keyboards) return mice.Contains(id) ? id : null;
        return null;
    }

    public static async Task<bool> IsPaired(string peer, CancellationToken cancellation)
    {
        // Requests no extra properties; a null lookup counts as unpaired.
        DeviceInformation device = await DeviceInformation.CreateFromIdAsync(peer, new string[0], DeviceInformationKind.AssociationEndpoint).AsTask(cancellation);
        return device != null && device.Pairing.IsPaired;
    }

    public async Task<bool> Send(string peer, HidReport report, CancellationToken cancellation)
    {
        // A report without keys is sent on the mouse characteristic.
        GattLocalCharacteristic target = report.Keys == null ? mouse : keyboard;
        foreach (GattSubscribedClient client in target.SubscribedClients)
        {
            if (client.Session.DeviceId.Id != peer) continue;
            // Notifies only the client whose id matches and returns after that first match; a peer
            // not subscribed to the target yields false.
            GattClientNotificationResult result = await target.NotifyValueAsync(report.Encode().AsBuffer(), client).AsTask(cancellation);
            return result.Status == GattCommunicationStatus.Success;
        }
        return false;
    }

    /// <summary>
    /// Places the 16-bit id into the Bluetooth base UUID, so 0x1812 gives
    /// 00001812-0000-1000-8000-00805f9b34fb.
    /// </summary>
    static Guid Uuid(ushort id) { return new Guid(string.Format("0000{0:x4}-0000-1000-8000-00805f9b34fb", id)); }

    static async Task<GattLocalCharacteristic> Add(GattServiceProvider service, ushort id, GattCharacteristicProperties properties, byte[] constant = null)
    {
        var parameters = new GattLocalCharacteristicParameters {
            CharacteristicProperties = properties,
            ReadProtectionLevel      = Encrypted,
            WriteProtectionLevel     = Encrypted
        };
        // A given constant becomes the static value; characteristics without one answer reads
        // through handlers such as the one AddReport attaches.
        if (constant != null) parameters.StaticValue = constant.AsBuffer();
        GattLocalCharacteristicResult result = await service.Service.CreateCharacteristicAsync(Uuid(id), parameters);
        if (result.Error != BluetoothError.Success) throw new InvalidOperationException(string.Format("Bluetooth 특성 {0:x4} 생성 실패 ({1})", id, result.Error));
        return result.Characteristic;
    }

    async Task<GattLocalCharacteristic> AddReport(byte id, byte type, byte[] empty)
    {
        // Type 1 gives a readable, notifying report; any other type gives a readable, writable
        // one.
        GattCharacteristicProperties properties = GattCharacteristicProperties.Read | (type == 1 ? GattCharacteristicProperties.Notify : GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse);
        GattLocalCharacteristic characteristic = await Add(provider, 0x2A4D, properties);
        // Every read is answered with the same zero-filled array passed in.
        characteristic.ReadRequested += delegate(GattLocalCharacteristic sender, GattReadRequestedEventArgs args) { RespondRead(args, empty); };
        // The descriptor value pairs the report id with its type, which is what tells the three
        // reports apart, since they share one UUID.
        var parameters = new GattLocalDescriptorParameters {
            ReadProtectionLevel = Encrypted,
            StaticValue         = new byte[] { id, type }.AsBuffer()
        };
        GattLocalDescriptorResult result = await characteristic.CreateDescriptorAsync(Uuid(0x2908), parameters);
        if (result.Error != BluetoothError.Success) throw new InvalidOperationException("Bluetooth 보고서 설명자 생성 실패 (" + result.Error + ")");
        return characteristic;
    }

    static async void RespondRead(GattReadRequestedEventArgs args, byte[] value)
    {
        // The deferral holds the request open across the await; completing it in finally releases
        // it even if responding fails, and the empty catch keeps errors from escaping this async
        // void handler.
        Deferral deferral = args.GetDeferral();
        try
        {
            GattReadRequest read = await args.GetRequestAsync();
            if (read != null) read.RespondWithValue(value.AsBuffer());
        }
        catch { }
        finally { deferral.Complete(); }
    }

    static async void AcceptWrite(GattLocalCharacteristic sender, GattWriteRequestedEventArgs args)
    {
        Deferral deferral = args.GetDeferral();
        try
        {
            GattWriteRequest write = await args.GetRequestAsync();
            // Only writes that expect a response get one; the written bytes are not used.
            if (write != null && write.Option == GattWriteOption.WriteWithResponse) write.Respond();
        }
        catch { }
        finally { deferral.Complete(); }
    }
}

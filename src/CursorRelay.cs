/*
 * Turns local keyboard and mouse input into HID reports for a second device, and provides a
 * single-instance app entry point with built-in self-tests. Main runs the self-test or
 * Bluetooth-check switches, or takes the mutex, builds the UI and starts ControlWindow once the
 * message loop is idle. InputCapture installs global low-level hooks. While Active, it swallows
 * local input and passes key, button, motion and wheel changes as HidReport values to its queue
 * callback. The toggle, enterAtEdge and exitAtEdge callbacks let the owner switch sharing on and
 * off. HidReport maps Windows virtual keys to HID usages and encodes the keyboard and mouse
 * payloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

static class Program
{
    public const string AppName = "CursorRelay";
    const string ShowSettingsEvent = @"Local\CursorRelay.ShowSettings";

    [STAThread]
    public static int Main(string[] args)
    {
        // --self-test runs pure checks with no hooks or window and reports the result through the
        // exit code: 0 for pass, 1 for failure.
        if (args.Length == 1 && args[0] == "--self-test")
        {
            // Usage 0xE0 is a modifier, so it becomes bit 0 of byte 0, and usage 4 lands in the
            // first key slot at byte 2. Seven ordinary usages overflow the six slots, so every
            // slot becomes 1. The mouse case checks little-endian 16-bit deltas: -300 is 0xFED4,
            // 300 is 0x012C, and wheel -1 is 0xFF.
            var report = HidReport.Keyboard(new byte[] { 0xE0, 4 }).Encode();
            bool ok = report.SequenceEqual(new byte[] { 1, 0, 4, 0, 0, 0, 0, 0 })
                && HidReport.Keyboard(new byte[] { 4, 5, 6, 7, 8, 9, 10 }).Encode().SequenceEqual(new byte[] { 0, 0, 1, 1, 1, 1, 1, 1 })
                && HidReport.Mouse(1, -300, 300, -1).Encode().SequenceEqual(new byte[] { 1, 0xD4, 0xFE, 0x2C, 0x01, 0xFF })
                && HidReport.Usage('0', false) == 39 && HidReport.Usage(0x0D, true) == 88 && HidReport.Usage(0x15, false) == 0x90
                && TestReturnEdge() && TestSettings();
            Console.WriteLine(ok ? "HID, edge switching and shortcut settings self-test passed." : "Self-test failed.");
            return ok ? 0 : 1;
        }
        if (args.Length == 1 && args[0] == "--check-bluetooth")
        {
            // Main is synchronous and STA, so the async check runs on the thread pool while this
            // thread blocks for its result. Any exception is printed and becomes exit code 1.
            try { return Task.Run(() => CheckBluetooth()).GetAwaiter().GetResult(); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }

        bool background = args.Contains("--background");
        bool created;
        // The named mutex allows one running instance per session; created tells whether this
        // process owns it.
        using (var single = new Mutex(false, @"Local\MultControl.InputSharing", out created))
        {
            if (!created)
            {
                // A second interactive launch asks the running instance to show its settings by
                // signalling the shared event, and shows a message box only if that event cannot
                // be opened. A --background launch just exits.
                if (!background)
                {
                    if (EventWaitHandle.TryOpenExisting(ShowSettingsEvent, out var show)) using (show) show.Set();
                    else MessageBox.Show("기존 Mult Control이 실행 중입니다. 시계 옆 알림 영역에서 종료한 뒤 다시 실행하세요.", AppName);
                }
                return 0;
            }
            // Called before any window or cursor work, so the screen bounds and cursor positions
            // that InputCapture uses are in physical pixels.
            InputCapture.Native.SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Auto-reset, so each Set from another launch releases the wait below once.
            using (var showSettings = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSettingsEvent))
            using (var window = new ControlWindow())
            {
                RegisteredWaitHandle registration = null;
                EventHandler initialize = null;
                // The handler removes itself first, so StartApp and the wait registration run on
                // the first idle only.
                initialize = delegate
                {
                    // Start only once the message loop is running.
                    Application.Idle -= initialize;
                    window.StartApp(background);
                    // executeOnlyOnce is false, so the wait re-arms after every signal. The
                    // callback runs on a pool thread and hops to the UI thread with BeginInvoke,
                    // ignoring the InvalidOperationException raised when the window handle is not
                    // available.
                    registration = ThreadPool.RegisterWaitForSingleObject(showSettings, delegate
                    {
                        try { window.BeginInvoke((Action)window.ShowMainWindow); }
                        catch (InvalidOperationException) { }
                    }, null, Timeout.Infinite, false);
                };
                // Application.Run has no main form, so closing this window is what ends the
                // message loop.
                window.FormClosed += delegate { Application.ExitThread(); };
                Application.Idle += initialize;
                Application.Run();
                // Removes the pool wait before the using blocks dispose the event it watches.
                if (registration != null) registration.Unregister(null);
            }
        }
        return 0;
    }

    /// <summary>
    /// Round-trips settings through Serialize and TryParse, then checks hotkey matching against
    /// sets of held virtual keys. 0xA3 with 0xA0 satisfies Ctrl + Shift for key 0x55, adding 0xA4
    /// to the set breaks the match, and a different main key never matches. Alt + F4 must be
    /// rejected, and the last string must fail to parse.
    /// </summary>
    static bool TestSettings()
    {
        var settings = new AppSettings(1, 1350, Keys.U | Keys.Shift | Keys.Control);
        AppSettings parsed;
        return AppSettings.TryParse(settings.Serialize(), out parsed) && parsed.Edge == 1 && parsed.IPadWidth == 1350
            && parsed.Hotkey == settings.Hotkey && SwitchHotkey.Format(parsed.Hotkey) == "Ctrl + Shift + U"
            && SwitchHotkey.Matches(parsed.Hotkey, 0x55, new HashSet<uint> { 0xA3, 0xA0 })
            && !SwitchHotkey.Matches(parsed.Hotkey, 0x55, new HashSet<uint> { 0xA3, 0xA0, 0xA4 })
            && !SwitchHotkey.Matches(parsed.Hotkey, 0x49, new HashSet<uint> { 0xA3, 0xA0 })
            && !SwitchHotkey.IsValid(Keys.F4 | Keys.Alt) && !AppSettings.TryParse("1,5000,458825", out parsed);
    }

    /// <summary>
    /// For both sides, after Start SnapDelta must have the opposite sign to the side and EntryDelta
    /// the same sign. Of the scripted moves, only the last one, at tick 730, may report an exit.
    /// With side 0 there is no snap and no move exits.
    /// </summary>
    static bool TestReturnEdge()
    {
        var edge = new ReturnEdge();
        foreach (int side in new[] { -1, 1 })
        {
            edge.Start(side, 1000, 0);
            if (edge.SnapDelta * side >= 0 || edge.EntryDelta * side <= 0
                || edge.Move(-side * 100, 0, false, 50)
                || edge.Move(side * 2000, 0, false, 200)
                || edge.Move(-side * 1000, 0, false, 225)
                || edge.Move(-side * 100, 0, true, 250)
                || edge.Move(-side * 30, 40, false, 275)
                || edge.Move(-side * 30, 0, false, 300) || edge.Move(-side * 30, 0, false, 700)
                || !edge.Move(-side * 25, 0, false, 730)) return false;
        }
        edge.Start(0, 1000, 0);
        return edge.SnapDelta == 0 && !edge.Move(2000, 0, false, 500);
    }

    /// <summary>
    /// Polls the advertisement status every 250 ms for at most 32 tries, about 8 seconds, and stops
    /// early once advertising has started. Exit code is 0 only if it is advertising at the end.
    /// </summary>
    static async Task<int> CheckBluetooth()
    {
        using (var hid = await BluetoothHid.Create())
        {
            hid.Start();
            for (int i = 0; i < 32 && !IsAdvertising(hid); i++) await Task.Delay(250);
            Console.WriteLine("Bluetooth HID advertising: {0} ({1})", hid.Status, hid.AdvertisementError);
            return IsAdvertising(hid) ? 0 : 1;
        }
    }

    /// <summary>
    /// Counts advertising as started even when not all advertisement data could be included.
    /// </summary>
    static bool IsAdvertising(BluetoothHid hid)
    {
        return hid.Status == GattServiceProviderAdvertisementStatus.Started
            || hid.Status == GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData;
    }
}

sealed class BluetoothOffException : Exception
{
    /// <summary>
    /// The message carries the Bluetooth state text in parentheses.
    /// </summary>
    public BluetoothOffException(string state) : base("PC1의 Bluetooth를 켜면 연결을 시작합니다. (" + state + ")") { }
}

sealed class HidReport
{
    public const byte KeyboardId = 1, MouseId = 2;
    public readonly byte[] Keys;
    public readonly byte Buttons;
    public int X, Y;
    public readonly int Wheel;
    public readonly bool IsMotion;
    HidReport(byte[] keys, byte buttons, int x, int y, int wheel, bool isMotion)
    { Keys = keys; Buttons = buttons; X = x; Y = y; Wheel = wheel; IsMotion = isMotion; }
    /// <summary>
    /// Builds the 8-byte keyboard payload. Byte 0 is the modifier bitmask for usages 224 to 231,
    /// byte 1 stays 0, and bytes 2 to 7 hold up to six other usages in order. A seventh
    /// non-modifier usage pushes n past the length, and then every key slot is set to 1 while
    /// modifiers are kept. Example: usages 0xE1 and 4 give 02 00 04 00 00 00 00 00.
    /// </summary>
    public static HidReport Keyboard(IEnumerable<byte> usages)
    {
        var bytes = new byte[8]; int n = 2;
        foreach (byte usage in usages)
            if (usage >= 224 && usage <= 231) bytes[0] |= (byte)(1 << (usage - 224));
            else if (n < bytes.Length) bytes[n++] = usage; else n = bytes.Length + 1;
        if (n > bytes.Length) for (int i = 2; i < bytes.Length; i++) bytes[i] = 1;
        return new HidReport(bytes, 0, 0, 0, 0, false);
    }
    /// <summary>
    /// isMotion marks reports that come from pointer movement; button and wheel reports pass false.
    /// </summary>
    public static HidReport Mouse(byte buttons, int x = 0, int y = 0, int wheel = 0, bool isMotion = false)
    { return new HidReport(null, buttons, x, y, wheel, isMotion); }
    /// <summary>
    /// Keyboard reports return their prebuilt bytes. Mouse deltas are clamped to ±32767 and written
    /// as little-endian 16-bit values, and the wheel is clamped to ±127 in one signed byte, giving
    /// buttons, X low, X high, Y low, Y high, wheel.
    /// </summary>
    public byte[] Encode()
    {
        if (Keys != null) return Keys;
        int dx = Math.Max(-32767, Math.Min(32767, X)), dy = Math.Max(-32767, Math.Min(32767, Y));
        int dw = Math.Max(-127, Math.Min(127, Wheel));
        return new[] { Buttons, (byte)dx, (byte)(dx >> 8), (byte)dy, (byte)(dy >> 8), (byte)dw };
    }
    public static readonly byte[] Map = {
        0x05,0x01,0x09,0x06,0xA1,0x01,0x85,1,0x05,7,0x19,0xE0,0x29,0xE7,0x15,0,0x25,1,
        0x75,1,0x95,8,0x81,2,0x75,8,0x95,1,0x81,1,0x19,0,0x29,0xFF,0x15,0,0x26,0xFF,0,
        0x75,8,0x95,6,0x81,0,0x05,8,0x19,1,0x29,5,0x25,1,0x75,1,0x95,5,0x91,2,0x75,3,0x95,1,
        0x91,1,0xC0,0x05,1,0x09,2,0xA1,1,0x85,2,0x09,1,0xA1,0,0x05,9,0x19,1,0x29,5,0x15,0,
        0x25,1,0x75,1,0x95,5,0x81,2,0x75,3,0x95,1,0x81,1,
        0x05,1,0x09,0x30,0x09,0x31,0x16,1,0x80,0x26,0xFF,0x7F,0x75,0x10,0x95,2,0x81,6,
        0x09,0x38,0x15,0x81,0x25,0x7F,0x75,8,0x95,1,0x81,0x06,0xC0,0xC0
    };
    /// <summary>
    /// Translates a Windows virtual-key code into a HID keyboard usage, returning 0 for any key not
    /// listed. Letters, digits 1 to 9, F1 to F24 and numpad 1 to 9 use offset ranges: 'C' gives 4 +
    /// 2 = 6, and 0x72 gives 58 + 2 = 60. Digit 0 has its own case because its usage follows 9.
    /// </summary>
    public static byte Usage(int key, bool extended)
    {
        if (key >= 'A' && key <= 'Z') return (byte)(4 + key - 'A');
        if (key >= '1' && key <= '9') return (byte)(30 + key - '1');
        if (key >= 0x70 && key <= 0x7B) return (byte)(58 + key - 0x70);
        if (key >= 0x7C && key <= 0x87) return (byte)(104 + key - 0x7C);
        if (key >= 0x61 && key <= 0x69) return (byte)(89 + key - 0x61);
        // For Enter and the navigation keys, the extended flag selects the dedicated key, and its
        // absence selects the numpad key that shares the virtual-key code. So 0x0D gives 40, or 88
        // when extended, and 0x21 gives 97, or 75 when extended. Left and right Ctrl, Shift and
        // Alt map to separate modifier usages, which Keyboard folds into byte 0.
        switch (key)
        {
            case 0x08: return 42; case 0x09: return 43; case 0x0D: return extended ? (byte)88 : (byte)40;
            case 0x13: return 72; case 0x14: return 57; case 0x15: return 0x90; case 0x19: return 0x91;
            case 0x1B: return 41; case 0x20: return 44; case 0x21: return extended ? (byte)75 : (byte)97;
            case 0x22: return extended ? (byte)78 : (byte)91; case 0x23: return extended ? (byte)77 : (byte)89;
            case 0x24: return extended ? (byte)74 : (byte)95; case 0x25: return extended ? (byte)80 : (byte)92;
            case 0x26: return extended ? (byte)82 : (byte)96; case 0x27: return extended ? (byte)79 : (byte)94;
            case 0x28: return extended ? (byte)81 : (byte)90; case 0x2C: return 70;
            case 0x2D: return extended ? (byte)73 : (byte)98; case 0x2E: return extended ? (byte)76 : (byte)99;
            case 0x30: return 39; case 0x5B: return 0xE3; case 0x5C: return 0xE7; case 0x5D: return 0x65;
            case 0x60: return 98; case 0x6A: return 85; case 0x6B: return 87; case 0x6D: return 86;
            case 0x6E: return 0x63; case 0x6F: return 84; case 0x90: return 0x53; case 0x91: return 71;
            case 0xA0: return 0xE1; case 0xA1: return 0xE5; case 0xA2: return 0xE0; case 0xA3: return 0xE4;
            case 0xA4: return 0xE2; case 0xA5: return 0xE6; case 0xBA: return 0x33; case 0xBB: return 0x2E;
            case 0xBC: return 0x36; case 0xBD: return 0x2D; case 0xBE: return 0x37; case 0xBF: return 0x38;
            case 0xC0: return 0x35; case 0xDB: return 0x2F; case 0xDC: return 0x31; case 0xDD: return 0x30;
            case 0xDE: return 0x34; case 0xE2: return 0x64; default: return 0;
        }
    }
}

sealed class InputCapture : IDisposable
{
    const int LLKHF_EXTENDED = 0x1, LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x00000001;
    const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;
    const int WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205, WM_MBUTTONDOWN = 0x207;
    const int WM_MBUTTONUP = 0x208, WM_MOUSEWHEEL = 0x20A;
    const int WHEEL_DELTA = 120;
    /// <summary>
    /// KeyboardData and MouseData mirror the structures each hook receives through its data
    /// pointer.
    /// </summary>
    internal static class Native
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll", SetLastError = true)] internal static extern IntPtr SetWindowsHookEx(int kind, Hook callback, IntPtr module, uint thread);
        [DllImport("user32.dll")] internal static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] internal static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
        [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] internal static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] internal static extern bool SetProcessDPIAware();
        internal delegate IntPtr Hook(int code, IntPtr message, IntPtr data);
        internal struct KeyboardData { internal uint VirtualKey, ScanCode, Flags, Time; internal UIntPtr Extra; }
        internal struct MouseData { internal int X, Y; internal uint Data, Flags, Time; internal UIntPtr Extra; }
    }

    /// <summary>
    /// toggle and enterAtEdge return whether the owner acted; that result decides whether the
    /// triggering event is swallowed.
    /// </summary>
    readonly Action<HidReport> queue;
    readonly Func<bool> toggle, enterAtEdge;
    readonly Action exitAtEdge;
    /// <summary>
    /// Kept in fields so the delegates stay reachable for as long as native code holds them as hook
    /// callbacks.
    /// </summary>
    readonly Native.Hook keyboardHandler, mouseHandler;
    readonly ReturnEdge returnEdge = new ReturnEdge();
    /// <summary>
    /// held tracks every non-injected key physically down. localDown holds keys pressed while
    /// inactive, which keep going to this PC until released. suppressed holds keys whose remaining
    /// events are swallowed until release. remoteKeys maps each key held on the remote side to its
    /// usage.
    /// </summary>
    readonly HashSet<uint> held = new HashSet<uint>(), localDown = new HashSet<uint>(), suppressed = new HashSet<uint>();
    readonly Dictionary<uint, byte> remoteKeys = new Dictionary<uint, byte>();
    IntPtr keyboardHook, mouseHook;
    /// <summary>
    /// While active, the cursor stays parked at anchor. returnPoint and returnScreen are where End
    /// puts it back.
    /// </summary>
    Point anchor, returnPoint;
    Rectangle returnScreen;
    /// <summary>
    /// Follows vertical motion while active, clamped to the primary screen, and gives the height
    /// used when returning at the edge.
    /// </summary>
    int remoteY;
    /// <summary>
    /// Becomes true once the cursor is at least 12 pixels from the exposed column, so entering
    /// needs a fresh push toward the edge; only Begin clears it.
    /// </summary>
    bool edgeArmed;
    public int SnapDelta { get { return returnEdge.SnapDelta; } }
    public int EntryDelta { get { return returnEdge.EntryDelta; } }
    public bool Active { get; private set; }
    public int Edge { get; set; }
    public int IPadWidth { get; set; }
    public Keys Hotkey { get; set; }
    int wheelRemainder;
    byte buttons;

    /// <summary>
    /// Installs global low-level keyboard (13) and mouse (14) hooks. If the mouse hook fails, the
    /// error is captured before Dispose removes the keyboard hook, so the thrown exception keeps
    /// the original last error.
    /// </summary>
    public InputCapture(Action<HidReport> queue, Func<bool> toggle, Func<bool> enterAtEdge, Action exitAtEdge)
    {
        this.queue = queue; this.toggle = toggle; this.enterAtEdge = enterAtEdge; this.exitAtEdge = exitAtEdge;
        keyboardHandler = OnKeyboard; mouseHandler = OnMouse;
        IntPtr module = Native.GetModuleHandle(null);
        keyboardHook = Native.SetWindowsHookEx(13, keyboardHandler, module, 0);
        if (keyboardHook == IntPtr.Zero) throw new Win32Exception();
        mouseHook = Native.SetWindowsHookEx(14, mouseHandler, module, 0);
        if (mouseHook == IntPtr.Zero) { var error = new Win32Exception(); Dispose(); throw error; }
    }

    /// <summary>
    /// Refuses to start while any mouse button, extra buttons included, is down, or if the cursor
    /// cannot be parked. The cursor goes to the centre of its current screen; active moves are
    /// swallowed, so each hook position minus anchor is the raw motion. Example: on a 1920×1080
    /// screen at the origin the anchor is (960, 540), so an event at (970, 535) sends +10, -5.
    /// </summary>
    public bool Begin()
    {
        foreach (int key in new[] { 0x01, 0x02, 4, 5, 6 }) if ((Native.GetAsyncKeyState(key) & 0x8000) != 0) return false;
        returnPoint = Cursor.Position;
        Rectangle screen = Screen.FromPoint(returnPoint).Bounds;
        returnScreen = Screen.PrimaryScreen.Bounds;
        // Clamped into the primary screen, the screen End returns to when atEdge is set.
        remoteY = Math.Max(returnScreen.Top, Math.Min(returnScreen.Bottom - 1, returnPoint.Y));
        anchor = new Point(screen.Left + screen.Width / 2, screen.Top + screen.Height / 2);
        if (!Native.SetCursorPos(anchor.X, anchor.Y)) return false;
        Active = true;
        returnEdge.Start(Edge, IPadWidth, Environment.TickCount); edgeArmed = false;
        return true;
    }

    // atEdge: continue at the tracked height just inside the shared edge of the primary screen.
    // Otherwise return to the exact place where sharing began.
    public void End(bool atEdge = false)
    {
        // Returns at once when not active, so Dispose can call it unconditionally.
        if (!Active) return;
        Active = false;
        // Keys still held on the remote side stay swallowed locally until they are released.
        suppressed.UnionWith(remoteKeys.Keys);
        // Clears buttons and any partial wheel notch, so the next session starts with nothing
        // down.
        remoteKeys.Clear(); buttons = 0; wheelRemainder = 0;
        // Right is one past the last column, so Left + 4 and Right - 5 both sit four pixels inside
        // the edge, at the tracked height.
        if (atEdge) Native.SetCursorPos(Edge < 0 ? returnScreen.Left + 4 : returnScreen.Right - 5, remoteY);
        else Native.SetCursorPos(returnPoint.X, returnPoint.Y);
    }

    public void Dispose()
    {
        End();
        if (keyboardHook != IntPtr.Zero) Native.UnhookWindowsHookEx(keyboardHook);
        if (mouseHook != IntPtr.Zero) Native.UnhookWindowsHookEx(mouseHook);
        // Zeroed after removal, so a second Dispose unhooks nothing.
        keyboardHook = mouseHook = IntPtr.Zero;
    }

    IntPtr OnKeyboard(int code, IntPtr message, IntPtr data)
    {
        // Negative codes are passed on untouched, as the hook contract requires.
        if (code < 0) return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
        var info = (Native.KeyboardData)Marshal.PtrToStructure(data, typeof(Native.KeyboardData));
        // Injected keys always pass through unchanged.
        if ((info.Flags & LLKHF_INJECTED) != 0) return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
        // Flag 0x80 marks a release. firstDown is true only for a key's first down, so auto-repeat
        // downs are excluded.
        bool down = (info.Flags & 0x80) == 0;
        bool firstDown = down && held.Add(info.VirtualKey);
        if (!down) held.Remove(info.VirtualKey);
        // Suppressed keys are swallowed in both directions, and their release ends the
        // suppression.
        if (suppressed.Contains(info.VirtualKey))
        {
            if (!down) suppressed.Remove(info.VirtualKey);
            return new IntPtr(1);
        }
        // Checked before Active, so the hotkey works in both states. When toggle succeeds, the key
        // is suppressed, so neither its repeats nor its release reach either side.
        if (firstDown && SwitchHotkey.Matches(Hotkey, info.VirtualKey, held) && toggle()) { suppressed.Add(info.VirtualKey); return new IntPtr(1); }
        // Keys pressed while inactive stay local until released, even if sharing starts meanwhile,
        // so the local system gets a matching key up.
        if (!Active || localDown.Contains(info.VirtualKey))
        {
            if (down) localDown.Add(info.VirtualKey); else localDown.Remove(info.VirtualKey);
            return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
        }
        // Unmapped keys give usage 0 and are swallowed without a report, as are auto-repeat downs.
        // Each change to the remote key set sends the whole current set.
        byte usage = HidReport.Usage((int)info.VirtualKey, (info.Flags & LLKHF_EXTENDED) != 0);
        if (usage != 0 && down && firstDown) { remoteKeys.Add(info.VirtualKey, usage); queue(HidReport.Keyboard(remoteKeys.Values)); }
        else if (!down && remoteKeys.Remove(info.VirtualKey)) queue(HidReport.Keyboard(remoteKeys.Values));
        return new IntPtr(1);
    }

    IntPtr OnMouse(int code, IntPtr message, IntPtr data)
    {
        if (code < 0) return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
        var info = (Native.MouseData)Marshal.PtrToStructure(data, typeof(Native.MouseData));
        if ((info.Flags & LLMHF_INJECTED) != 0) return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
        int m = message.ToInt32();
        if (!Active)
        {
            // While inactive, only a move onto the shared edge can be swallowed, and only if
            // enterAtEdge accepts it.
            if (m == WM_MOUSEMOVE && Edge != 0 && AtEdge(info.X, info.Y) && enterAtEdge()) return new IntPtr(1);
            return Native.CallNextHookEx(IntPtr.Zero, code, message, data);
        }
        // The high word of the data field holds the wheel delta or, for the extra buttons, which
        // button changed.
        int delta = (int)(info.Data >> 16);
        switch (m)
        {
            case WM_MOUSEMOVE:
                // A move that ends sharing is not also sent as motion, and a zero move sends
                // nothing.
                int movedX = info.X - anchor.X, movedY = info.Y - anchor.Y;
                remoteY = Math.Max(returnScreen.Top, Math.Min(returnScreen.Bottom - 1, remoteY + movedY));
                if (returnEdge.Move(movedX, movedY, buttons != 0, Environment.TickCount)) exitAtEdge();
                else if (movedX != 0 || movedY != 0) queue(HidReport.Mouse(buttons, movedX, movedY, 0, true));
                break;
            case WM_LBUTTONDOWN: SetButton(1, true); break; case WM_LBUTTONUP: SetButton(1, false); break;
            case WM_RBUTTONDOWN: SetButton(2, true); break; case WM_RBUTTONUP: SetButton(2, false); break;
            case WM_MBUTTONDOWN: SetButton(4, true); break; case WM_MBUTTONUP: SetButton(4, false); break;
            case WM_MOUSEWHEEL:
                // Wheel deltas accumulate until a full 120-unit notch. Division truncates toward
                // zero, so -130 sends -1 and keeps -10, and three deltas of 40 send 1 on the
                // third.
                wheelRemainder += (short)delta;
                int steps = wheelRemainder / WHEEL_DELTA; wheelRemainder %= WHEEL_DELTA;
                if (steps != 0) queue(HidReport.Mouse(buttons, 0, 0, steps, false));
                break;
            // 0x20B and 0x20C are the extra-button down and up messages; 1 selects mask 8, any
            // other value mask 16.
            case 0x20B: SetButton(delta == 1 ? 8 : 16, true); break;
            case 0x20C: SetButton(delta == 1 ? 8 : 16, false); break;
        }
        return new IntPtr(1);
    }

    void SetButton(int mask, bool down)
    { buttons = (byte)(down ? buttons | mask : buttons & ~mask); queue(HidReport.Mouse(buttons, 0, 0, 0, false)); }

    /// <summary>
    /// Checks whether an inactive move pushes into the shared edge of the primary screen. exposed
    /// is its first or last column, and the point must be armed, at or past that column and within
    /// the screen's height. Moves heading back inward from the current cursor position, or purely
    /// vertical moves, do not count, so sliding along the edge does nothing. A display containing
    /// the pixel just beyond the edge means that side is not exposed.
    /// </summary>
    bool AtEdge(int x, int y)
    {
        Rectangle screen = Screen.PrimaryScreen.Bounds;
        int exposed = Edge < 0 ? screen.Left : screen.Right - 1;
        if (Math.Abs(x - exposed) >= 12) edgeArmed = true;
        if (!edgeArmed || (x - exposed) * Edge < 0 || y < screen.Top || y >= screen.Bottom) return false;
        Point previous = Cursor.Position;
        if ((x - previous.X) * Edge < 0 || (previous.X == x && previous.Y != y)) return false;
        foreach (Screen display in Screen.AllScreens) if (display.Bounds.Contains(exposed + Edge, y)) return false;
        return true;
    }
}

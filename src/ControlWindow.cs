/*
 * Runs the program's window and tray icon and ties input capture to a Bluetooth HID link to one
 * iPad. StartApp must run once, first: it creates the handle, reads settings, builds InputCapture
 * with four callbacks, then starts the sender task, the one-second poll and the Bluetooth
 * connection loop. Captured input becomes reports in a locked queue, which a single background
 * Send loop drains in order toward readyPeer, the paired peer that Poll finds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// The program's window and notification-area icon: Bluetooth and iPad status, settings, and sharing.
sealed class ControlWindow : Form
{
    readonly NotifyIcon tray;
    readonly Label status;
    readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 1000 };
    /// <summary>
    /// Guarded by its own lock; the semaphore is released once per added report, so each wake in
    /// Send finds one item.
    /// </summary>
    readonly List<HidReport> pending = new List<HidReport>();
    readonly SemaphoreSlim queued = new SemaphoreSlim(0);
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    AppSettings settings;
    InputCapture capture;
    BluetoothHid hid;
    string bluetoothProblem, peerText = "iPad를 찾는 중입니다.";
    /// <summary>
    /// Written by Poll on the UI thread and read by Send on a pool thread, hence volatile; null
    /// whenever no paired single iPad is known.
    /// </summary>
    volatile string readyPeer;
    /// <summary>
    /// polling keeps a slow Poll from overlapping the next tick; exiting lets OnFormClosing close
    /// instead of hide.
    /// </summary>
    bool polling, exiting;

    public ControlWindow()
    {
        Text = Program.AppName;
        Icon = SystemIcons.Application;
        ClientSize = new Size(420, 181);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        status = new Label { Location = new Point(16, 16), Size = new Size(388, 110) };
        var settingsButton = new Button { Text = "설정", Location = new Point(322, 134), Size = new Size(82, 30) };
        settingsButton.Click += delegate { ShowSettings(); };
        Controls.AddRange(new Control[] { status, settingsButton });
        var menu = new ContextMenuStrip();
        menu.Items.Add("열기", null, delegate { ShowMainWindow(); });
        menu.Items.Add("설정", null, delegate { ShowSettings(); });
        menu.Items.Add("종료", null, delegate { Exit(); });
        tray = new NotifyIcon { Icon = SystemIcons.Application, Text = Program.AppName, ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += delegate { ShowMainWindow(); };
        poll.Tick += delegate { Poll(); };
    }

    public void StartApp(bool background)
    {
        // The handle must exist before capture callbacks reach BeginInvoke, which throws without
        // one.
        CreateHandle();
        settings = AppSettings.Read();
        try { capture = new InputCapture(Queue, Toggle, EnterAtEdge, () => EndSharing(true)); }
        catch (Win32Exception error)
        {
            MessageBox.Show(error.Message, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Exit();
            return;
        }
        Apply();
        Task.Run(Send);
        poll.Start();
        ConnectBluetooth();
        if (!background) ShowMainWindow();
    }

    public void ShowMainWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close box only hides the window; Exit sets exiting first so its own Close goes
        // through.
        if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }

    void Exit()
    {
        exiting = true;
        poll.Stop();
        if (capture != null) capture.Dispose();
        stop.Cancel();
        if (hid != null) hid.Dispose();
        tray.Visible = false;
        tray.Dispose();
        Close();
    }

    async void ConnectBluetooth()
    {
        while (!exiting)
        {
            try
            {
                // Only BluetoothOffException retries, every three seconds, with its message shown
                // meanwhile; any other failure keeps its message and stops trying.
                BluetoothHid created = await BluetoothHid.Create();
                created.Start();
                // hid is set only after Start succeeds, so Poll does nothing until then.
                hid = created; bluetoothProblem = null;
                break;
            }
            catch (BluetoothOffException error) { bluetoothProblem = error.Message; }
            catch (Exception error) { bluetoothProblem = error.Message; break; }
            UpdateStatus();
            await Task.Delay(3000);
        }
        UpdateStatus();
    }

    async void Poll()
    {
        if (hid == null || polling) return;
        polling = true;
        int keyboards, mice;
        // The messages below are checked in order: no keyboards or mice, then a null peer for
        // connections that are not one iPad, then an unpaired peer.
        string peer = hid.SinglePeer(out keyboards, out mice);
        bool paired = false;
        try { paired = peer != null && await BluetoothHid.IsPaired(peer, stop.Token); }
        catch (Exception) { }
        polling = false;
        if (keyboards == 0 && mice == 0) peerText = "iPad가 연결되지 않았습니다.";
        else if (peer == null) peerText = string.Format("iPad를 하나만 연결하세요. (키보드 {0}개, 마우스 {1}개)", keyboards, mice);
        else if (!paired) peerText = "iPad가 연결되었지만 페어링되지 않았습니다.";
        else peerText = "iPad 준비됨";
        readyPeer = paired ? peer : null;
        if (readyPeer == null) EndSharing(false);
        UpdateStatus();
    }

    void UpdateStatus()
    {
        string bluetooth = bluetoothProblem ?? (hid == null ? "Bluetooth를 준비하는 중입니다." : string.Format("Bluetooth 광고: {0} ({1})", hid.Status, hid.AdvertisementError));
        status.Text = bluetooth + "\n" + peerText + "\n" + (capture != null && capture.Active ? "공유 중: 키보드와 마우스가 iPad를 조작합니다." : "공유 꺼짐")
            + "\n전환 단축키: " + SwitchHotkey.Format(settings.Hotkey);
    }

    void ShowSettings()
    {
        using (var dialog = new SettingsWindow(settings, SystemIcons.Application))
        {
            // With the window hidden, as when opened from the tray, the dialog has no owner.
            if (dialog.ShowDialog(Visible ? this : null) != DialogResult.OK) return;
            settings = dialog.Settings;
        }
        Apply();
    }

    void Apply()
    {
        capture.Hotkey = settings.Hotkey; capture.Edge = settings.Edge; capture.IPadWidth = settings.IPadWidth;
        UpdateStatus();
    }

    // The callbacks of InputCapture: they return at once and change the window only through BeginInvoke.
    bool Toggle()
    {
        // The result goes back to InputCapture; false means sharing did not start because no iPad
        // is ready or Begin refused.
        if (capture.Active) { EndSharing(false); return true; }
        if (readyPeer == null || !capture.Begin()) return false;
        Post(UpdateStatus);
        return true;
    }

    bool EnterAtEdge()
    {
        // SnapDelta is queued before EntryDelta, so the iPad pointer starts from the shared side.
        if (readyPeer == null || !capture.Begin()) return false;
        Queue(HidReport.Mouse(0, capture.SnapDelta));
        Queue(HidReport.Mouse(0, capture.EntryDelta));
        Post(UpdateStatus);
        return true;
    }

    // Releases on the iPad what was held there when sharing ends.
    void EndSharing(bool atEdge)
    {
        if (capture == null || !capture.Active) return;
        capture.End(atEdge);
        Queue(HidReport.Keyboard(new byte[0]));
        Queue(HidReport.Mouse(0));
        Post(UpdateStatus);
    }

    void Post(Action action)
    {
        // Callbacks may run off the UI thread; once the handle is gone BeginInvoke throws
        // InvalidOperationException and the action is dropped.
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    void Queue(HidReport report)
    {
        lock (pending)
        {
            HidReport last = pending.Count > 0 ? pending[pending.Count - 1] : null;
            // A motion with the same buttons as the last unsent report is added into it without a
            // release: (5,-3) then (2,1) leaves one report (7,-2).
            if (report.IsMotion && last != null && last.IsMotion && last.Buttons == report.Buttons) { last.X += report.X; last.Y += report.Y; return; }
            pending.Add(report);
        }
        queued.Release();
    }

    // The one sender: reports go to the iPad in order; when one cannot be sent, sharing ends.
    async Task Send()
    {
        while (true)
        {
            // Cancelling stop on exit makes WaitAsync throw, which ends this loop.
            await queued.WaitAsync(stop.Token);
            HidReport report;
            lock (pending) { report = pending[0]; pending.RemoveAt(0); }
            string peer = readyPeer;
            bool sent = false;
            // A null peer or failed send ends sharing; exceptions are swallowed only while not
            // exiting, so during exit they leave the loop.
            try { sent = peer != null && await hid.Send(peer, report, stop.Token); }
            catch (Exception) when (!stop.IsCancellationRequested) { }
            if (!sent) Post(() => EndSharing(false));
        }
    }
}

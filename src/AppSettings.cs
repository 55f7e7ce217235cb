/*
 * Loads and stores the edge choice, width and hotkey under a per-user registry key. Read first
 * tries one packed "edge,width,hotkey" string and checks its ranges through TryParse. If that
 * fails, it reads the separate Edge and IPadWidth values and uses the default hotkey. If the key
 * is missing, or a registry error occurs, it returns defaults. Save writes only the packed string
 * built by Serialize. IO, security and access errors are swallowed, and any other exception is
 * rethrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class AppSettings {
    private const string KeyPath = @"Software\CursorRelay";
    private const string ValueName = "Preferences";
    public const int MinimumWidth = 480;
    public const int MaximumWidth = 2200;
    private const int DefaultWidth = 1200;

    public readonly int EdgeIndex;
    public readonly int IPadWidth;
    public readonly Keys Hotkey;

    /// <summary>
    /// Maps index 0 to -1 and index 1 to 1; index 2, and any other value, gives 0.
    /// </summary>
    public int Edge {
        get {
            if (EdgeIndex == 0) {
                return -1;
            }
            return EdgeIndex == 1 ? 1 : 0;
        }
    }

    public AppSettings(int edgeIndex, int width, Keys hotkey) {
        EdgeIndex = edgeIndex;
        IPadWidth = width;
        Hotkey = hotkey;
    }

    public static AppSettings Read() {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath)) {
                if (key != null) {
                    AppSettings parsed;
                    if (TryParse(key.GetValue(ValueName) as string, out parsed)) {
                        return parsed;
                    }
                    // A packed value that is missing or invalid leads here: each number is
                    // range-checked on its own, and a bad one falls back alone instead of
                    // discarding the rest.
                    return new AppSettings(
                        ReadInteger(key, "Edge", 0, 2, 0),
                        ReadInteger(key, "IPadWidth", MinimumWidth, MaximumWidth, DefaultWidth),
                        SwitchHotkey.Default);
                }
            }
        } catch (Exception error) {
            if (!IsRegistryError(error)) {
                throw;
            }
        }
        return new AppSettings(0, DefaultWidth, SwitchHotkey.Default);
    }

    public bool Save() {
        try {
            // CreateSubKey opens the key if it already exists, so repeated saves overwrite the
            // same value.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)) {
                if (key == null) {
                    return false;
                }
                key.SetValue(ValueName, Serialize(), RegistryValueKind.String);
                return true;
            }
        } catch (Exception error) {
            if (!IsRegistryError(error)) {
                throw;
            }
            return false;
        }
    }

    public string Serialize() {
        // Invariant culture keeps the output plain digits that TryParse can read back; edge 1,
        // width 1200 gives "1,1200," followed by the hotkey's integer.
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0},{1},{2}",
            EdgeIndex,
            IPadWidth,
            (int)Hotkey);
    }

    public static bool TryParse(string value, out AppSettings settings) {
        settings = null;
        if (value == null) {
            return false;
        }
        string[] parts = value.Split(',');
        int edge;
        int width;
        int hotkey;
        // For example, "1,3000,..." is rejected because 3000 is above MaximumWidth, and a fourth
        // field fails the length check.
        if (parts.Length != 3
            || !int.TryParse(parts[0], out edge)
            || !int.TryParse(parts[1], out width)
            || !int.TryParse(parts[2], out hotkey)
            || edge < 0
            || edge > 2
            || width < MinimumWidth
            || width > MaximumWidth
            || !SwitchHotkey.IsValid((Keys)hotkey)) {
            return false;
        }
        settings = new AppSettings(edge, width, (Keys)hotkey);
        return true;
    }

    private static int ReadInteger(RegistryKey key, string name, int minimum, int maximum, int fallback) {
        object raw = key.GetValue(name);
        // Only a boxed int is accepted, so a value stored as a string or as a 64-bit number falls
        // back.
        if (!(raw is int)) {
            return fallback;
        }
        int value = (int)raw;
        if (value < minimum || value > maximum) {
            return fallback;
        }
        return value;
    }

    private static bool IsRegistryError(Exception error) {
        return error is IOException
            || error is SecurityException
            || error is UnauthorizedAccessException;
    }
}

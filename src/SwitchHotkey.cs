/*
 * Defines which switch hotkeys are allowed, tests a live key event against a hotkey, and turns
 * hotkeys into display text. A hotkey is a Keys value combining one modifier set with one key
 * code, and IsValid accepts the same modifier sets and key ranges that ModifierOptions and
 * KeyOptions list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

// 전환 단축키.
static class SwitchHotkey {
  public const Keys Default = Keys.I | Keys.Control | Keys.Alt;
  public static readonly Keys[] ModifierOptions = {
    Keys.Control, Keys.Alt, Keys.Control | Keys.Alt,
    Keys.Shift | Keys.Control, Keys.Shift | Keys.Alt,
    Keys.Shift | Keys.Control | Keys.Alt
  };

  public static IEnumerable<Keys> KeyOptions() {
    for (Keys key = Keys.A; key <= Keys.Z; ++key) yield return key;
    for (Keys key = Keys.D0; key <= Keys.D9; ++key) yield return key;
    for (Keys key = Keys.F1; key <= Keys.F12; ++key) yield return key;
  }

  public static bool IsValid(Keys hotkey) {
    Keys modifiers = hotkey & Keys.Modifiers;
    Keys key = hotkey & Keys.KeyCode;
    // The modifiers must equal one of the six listed sets exactly, so no modifier, or Shift alone,
    // is rejected.
    if (Array.IndexOf(ModifierOptions, modifiers) < 0) return false;
    if (hotkey == (Keys.F4 | Keys.Alt)) return false; // 대표 앱 닫기 단축키
    return (key >= Keys.A && key <= Keys.Z)
        || (key >= Keys.D0 && key <= Keys.D9)
        || (key >= Keys.F1 && key <= Keys.F12);
  }

  public static bool Matches(Keys hotkey, uint virtualKey,
                             ISet<uint> held) {
    if ((int)(hotkey & Keys.KeyCode) != (int)virtualKey ||
        held.Contains(0x5B) || held.Contains(0x5C)) return false;
    Keys expected = Keys.None;
    if (held.Contains(0xA2) || held.Contains(0xA3)) expected |= Keys.Control;
    if (held.Contains(0xA4) || held.Contains(0xA5)) expected |= Keys.Alt;
    if (held.Contains(0xA0) || held.Contains(0xA1)) expected |= Keys.Shift;
    return (hotkey & Keys.Modifiers) == expected;
  }

  public static string Format(Keys hotkey) {
    return FormatModifiers(hotkey) + " + " + FormatKey(hotkey & Keys.KeyCode);
  }

  public static string FormatModifiers(Keys modifiers) {
    List<string> parts = new List<string>(3);
    if ((modifiers & Keys.Control) != 0) parts.Add("Ctrl");
    if ((modifiers & Keys.Alt) != 0) parts.Add("Alt");
    if ((modifiers & Keys.Shift) != 0) parts.Add("Shift");
    return String.Join(" + ", parts);
  }

  public static string FormatKey(Keys key) {
    // Digit keys show as the bare digit, D7 minus D0 giving 7; every other key uses its enum name,
    // such as F5 or Q.
    return (key >= Keys.D0 && key <= Keys.D9) ? ((int)(key - Keys.D0)).ToString()
                                              : key.ToString();
  }
}

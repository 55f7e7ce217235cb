/*
 * Shows a fixed-size modal dialog for choosing the switch hotkey, a screen edge and a width value,
 * prefilled from the AppSettings passed in. The hotkey lists come from SwitchHotkey in the same
 * order, so each combo box index maps straight back into ModifierOptions or the key array. Save
 * builds a new AppSettings, validates and stores it, and only then publishes it through Settings
 * and closes with OK; cancel closes without setting Settings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

sealed class SettingsWindow : Form {
  private readonly ComboBox modifiers;
  private readonly ComboBox shortcutKey;
  private readonly ComboBox edge;
  private readonly NumericUpDown ipadWidth;
  /// <summary>
  /// Built once so the list shown and the lookup in Save share one order of 48 keys: A–Z, 0–9, then
  /// F1–F12.
  /// </summary>
  private readonly Keys[] keys = SwitchHotkey.KeyOptions().ToArray();
  /// <summary>
  /// Set only after a successful save, so callers should read it only after an OK result.
  /// </summary>
  public AppSettings Settings { get; private set; }

  public SettingsWindow(AppSettings settings, Icon icon) {
    Text = "CursorRelay 설정";
    Icon = icon;
    ClientSize = new Size(420, 181);
    AutoScaleMode = AutoScaleMode.Font;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;

    // The stored hotkey is split into its modifier bits and its key code, and each part is
    // selected by its position in the matching option array.
    modifiers = SelectBox("단축키 보조키", 179, 16, 141,
      SwitchHotkey.ModifierOptions.Select(SwitchHotkey.FormatModifiers).ToArray(),
      Array.IndexOf(SwitchHotkey.ModifierOptions,
                    settings.Hotkey & Keys.Modifiers));
    shortcutKey = SelectBox("단축키 키", 330, 16, 74,
      keys.Select(SwitchHotkey.FormatKey).ToArray(),
      Array.IndexOf(keys, settings.Hotkey & Keys.KeyCode));
    edge = SelectBox("화면 가장자리", 179, 52, 225, new[] { "왼쪽", "오른쪽", "사용 안 함" },
                     settings.EdgeIndex);
    ipadWidth = new NumericUpDown {
      AccessibleName = "iPad 가로 폭 추정값",
      Location = new Point(179, 88), Size = new Size(225, 24),
      Minimum = AppSettings.MinimumWidth, Maximum = AppSettings.MaximumWidth, Increment = 50,
      Value = settings.IPadWidth,
      Enabled = settings.Edge != 0
    };
    // Index 2 is the third edge entry, the one that turns the edge off, so the width box is
    // disabled while it is chosen.
    edge.SelectedIndexChanged += (sender, args) =>
      ipadWidth.Enabled = edge.SelectedIndex != 2;

    var save = new Button {
      Text = "저장", Location = new Point(232, 134), Size = new Size(82, 30)
    };
    var cancel = new Button {
      Text = "취소", Location = new Point(322, 134), Size = new Size(82, 30),
      DialogResult = DialogResult.Cancel
    };
    save.Click += (sender, args) => Save();
    AcceptButton = save;
    CancelButton = cancel;
    Controls.AddRange(new Control[] {
      MakeLabel("전환 단축키", 20), modifiers, shortcutKey,
      MakeLabel("화면 가장자리", 56), edge,
      MakeLabel("iPad 가로 폭 추정값", 92), ipadWidth, save, cancel
    });
  }

  private void Save() {
    Keys hotkey = SwitchHotkey.ModifierOptions[modifiers.SelectedIndex]
                | keys[shortcutKey.SelectedIndex];
    // Returning before DialogResult is set keeps the dialog open so another combination can be
    // picked.
    if (!SwitchHotkey.IsValid(hotkey)) {
      MessageBox.Show(this, "이 조합은 사용할 수 없어요. 다른 단축키를 선택하세요.",
                      Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    var next = new AppSettings(edge.SelectedIndex, (int)ipadWidth.Value, hotkey);
    // When storing fails, Settings keeps its previous value and the dialog stays open.
    if (!next.Save()) {
      MessageBox.Show(this, "Windows 사용자 설정에 저장하지 못했습니다.",
                      Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return;
    }
    Settings = next;
    // Assigning DialogResult on a modally shown form closes it.
    DialogResult = DialogResult.OK;
  }

  /// <summary>
  /// DropDownList makes the box read-only, so only the listed entries can be chosen and
  /// SelectedIndex always points into the source array.
  /// </summary>
  private static ComboBox SelectBox(string name, int x, int y, int width,
                                    string[] values, int index) {
    var box = new ComboBox {
      AccessibleName = name,
      DropDownStyle = ComboBoxStyle.DropDownList,
      Location = new Point(x, y), Size = new Size(width, 24)
    };
    box.Items.AddRange(values);
    box.SelectedIndex = index;
    return box;
  }

  private static Label MakeLabel(string text, int y) {
    return new Label { Text = text, Location = new Point(16, y), AutoSize = true };
  }
}

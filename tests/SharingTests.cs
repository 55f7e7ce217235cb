using System.Diagnostics;
using Xunit;

// The program as a user starts it, with the input stand-in and the simulated iPad.
public class SharingTests
{
    /// <summary>
    /// Six key lines pressing and releasing the shortcut that, with fresh settings, switches
    /// sharing.
    /// </summary>
    static readonly string[] ControlAltI = { "key 0xA2 down", "key 0xA4 down", "key 0x49 down", "key 0x49 up", "key 0xA4 up", "key 0xA2 up" };

    [Fact]
    public void HotkeySendsKeysAndMovesToTheIPadUntilPressedAgain()
    {
        using (var app = new App())
        {
            // Index 2 is the third key-down; the lines repeat until it is swallowed, which happens
            // only once Poll has seen a paired iPad.
            app.SendUntilSwallowed(2, ControlAltI);
            Assert.Equal(new[] { "swallowed", "swallowed", "swallowed" }, app.Send("key 0x41 down", "key 0x41 up", "move 5 -3"));
            Assert.Equal(new[] { "swallowed", "swallowed", "swallowed", "swallowed", "swallowed", "swallowed" }, app.Send(ControlAltI));
            Assert.Equal(new[] { "passed" }, app.Send("key 0x41 down"));
            Assert.Equal(new[] {
                "1 0000040000000000", "1 0000000000000000", "2 000500fdff00",
                "1 0100000000000000", "1 0500000000000000", "1 0000000000000000", "2 000000000000" }, app.IPad(7));
        }
    }

    [Fact]
    public void PointerEntersAtTheLeftEdgeAndReturnsWhenPushedBack()
    {
        using (var app = new App())
        {
            app.SendUntilSwallowed(1, "move 20 0", "move -2000 0");
            // The rightward move pushes the pointer back out across the shared side and ends
            // sharing, so the last move reaches the PC again.
            Assert.Equal(new[] { "swallowed", "swallowed", "passed" }, app.Send("move -300 0", "move 400 0", "move 20 0"));
            Assert.Equal(new[] { "2 006009000000", "2 00f8ff000000", "2 00d4fe000000", "1 0000000000000000", "2 000000000000" }, app.IPad(5));
        }
    }

    [Fact]
    public void SavedSettingsTakeEffect()
    {
        using (var app = new App())
        {
            // In the settings dialog: Ctrl + Shift, U, the right edge; then save.
            string keys = "Down Tab" + string.Concat(System.Linq.Enumerable.Repeat(" Down", 12)) + " Tab Down Return";
            // Clicks 363,149, the centre of the settings button at 322,134 sized 82 by 30, then
            // keys through the dialog.
            Process.Start("xdotool", "search --sync --onlyvisible --name ^CursorRelay$ mousemove --window %1 363 149 click 1 sleep 1 key " + keys).WaitForExit();
            app.SendUntilSwallowed(1, "move -20 0", "move 2000 0");
            app.Send("key 0xA2 down", "key 0xA0 down", "key 0x55 down");
            Assert.Equal(new[] { "2 00a0f6000000", "2 000800000000", "1 0100000000000000", "1 0300000000000000", "1 0000000000000000", "2 000000000000" }, app.IPad(6));
        }
    }
}

/*
 * Runs the program's command-line modes through App and checks their exit codes and output.
 */
using Xunit;

public class ProgramTests
{
    [Fact]
    public void SelfTestPasses()
    {
        using (var app = new App("--self-test"))
        {
            Assert.Equal(0, app.Exit());
            Assert.Contains("HID, edge switching and shortcut settings self-test passed.", app.Output);
        }
    }

    [Fact]
    public void CheckBluetoothAdvertises()
    {
        using (var app = new App("--check-bluetooth"))
        {
            Assert.Equal(0, app.Exit());
            Assert.Contains("Bluetooth HID advertising: Started (Success)", app.Output);
        }
    }

    [Fact]
    public void CheckBluetoothFailsWhileTheRadioIsOff()
    {
        using (var app = new App("--check-bluetooth", radio: "Off"))
        {
            Assert.Equal(1, app.Exit());
            Assert.Contains("Bluetooth를 켜면 연결을 시작합니다. (Off)", app.Errors);
        }
    }
}

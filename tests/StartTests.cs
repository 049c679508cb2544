/*
 * Checks that starting the host logs the load, RPC registration and trace-ready lines, that an
 * opened window shows its Write, Check scripts and Opacity controls, and that Ctrl+F12 closes it.
 */
using UIScriptingForEWP.Ui;

namespace EWPForDummies.Tests;

public class StartTests
{
    [Fact]
    public void LoadsRegistersAndOpensWithCtrlF12()
    {
        Host.Start();
        Host.Run("wait 0.1");
        Assert.Contains(Host.Log, l => l.EndsWith("EWP for Dummies 0.2.0 loaded."));
        Assert.Contains(Host.Log, l => l.EndsWith("RPCs registered."));
        Assert.Contains(Host.Log, l => l.Contains("Trace ready"));
        // Closing first makes the following Open start from a closed window.
        Host.Close();
        Host.Open();
        Assert.True(UisWindow.IsOpen);
        var screen = Host.Screen();
        Assert.Contains("[Write]", screen);
        Assert.Contains("[Check scripts]", screen);
        Assert.Contains("Opacity", screen);
        Host.Run("key F12 ctrl");
        Assert.False(UisWindow.IsOpen);
    }
}

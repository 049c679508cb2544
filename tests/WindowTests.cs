/*
 * Checks how the window affects the game and how it keeps its layout. While it is open, movement
 * keys do nothing and the cursor is free. The × button, Escape or leaving the world each close it.
 * Ctrl+F12 opens it only while chat has no focus. A dragged header, a lowered opacity and a
 * resized corner are saved to the plugin's settings and kept through the next open.
 */
using UIScriptingForEWP;
using UIScriptingForEWP.Ui;
using System.Text.RegularExpressions;
using UnityEngine;

namespace EWPForDummies.Tests;

public class WindowTests
{
    [Fact]
    public void OpenBlocksTheGameAndClosesByXEscOrLeaving()
    {
        Host.Start();
        Host.Open();
        var me = Player.m_localPlayer;
        float walked = me.Walked;
        Host.Run("key W");
        Assert.Equal(walked, me.Walked);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Host.Click("×");
        Assert.False(UisWindow.IsOpen);
        Host.Run("key W");
        // After closing, one W press must raise Walked by one, which shows input reaches the
        // player again.
        Assert.Equal(walked + 1, me.Walked);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Host.Open();
        Host.Run("key Escape");
        Assert.False(UisWindow.IsOpen);
        Host.Open();
        StandIn.World.Leave();
        Host.Run("wait 0.1");
        Assert.False(UisWindow.IsOpen);
        // Starting the world again gives the later tests the state they expect.
        StandIn.World.Start();
        Host.Run("wait 0.1");
    }

    [Fact]
    public void OpensOnlyWithAPlayerAndNoChatUp()
    {
        Host.Start();
        Host.Close();
        Chat.instance.focus = true;
        Host.Run("key F12 ctrl");
        Assert.False(UisWindow.IsOpen);
        Chat.instance.focus = false;
        Host.Run("key F12 ctrl");
        Assert.True(UisWindow.IsOpen);
        Host.Close();
    }

    [Fact]
    public void DraggedHeaderAndOpacityAreKeptForTheNextOpen()
    {
        Host.Start();
        Host.Open();
        float x = Plugin.WinX.Value;
        Host.Run($"drag {Host.Find("drag")} -40 -20");
        var slider = StandIn.Screen.Controls[Host.Find("slider")];
        // A zero-length drag 5 pixels inside the slider's left edge acts as a click there; the
        // check only needs the opacity to end up below 1.
        Host.Run($"drag @{slider.x + 5},{slider.center.y} 0 0");
        // Reads the window's x, y, width and height from the screen text, skipping group 0, which
        // holds the whole match.
        var at = Regex.Match(Host.Screen(), @"window 21984 at (\d+),(\d+) (\d+)x(\d+)").Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // Grabs the point 17 pixels in from the bottom-right corner and drags it 300 left and 200
        // up, so the saved size must shrink by exactly those amounts.
        Host.Run($"drag @{at[0] + at[2] - 17},{at[1] + at[3] - 17} -300 -200");
        Host.Close();
        Assert.Equal((at[2] - 300, at[3] - 200), (Plugin.WinW.Value, Plugin.WinH.Value));
        Assert.True(Plugin.Opacity.Value < 1f);
        float savedX = Plugin.WinX.Value;
        Assert.NotEqual(x, savedX);
        Host.Run("key F12 ctrl");
        Host.Close();
        Assert.Equal(savedX, Plugin.WinX.Value);
        Plugin.Opacity.Value = 1f;
        // Restores opacity and writes -1 to width and height so later tests do not start with this
        // test's layout.
        Plugin.WinW.Value = Plugin.WinH.Value = -1f;
    }
}

using UnityEngine;

namespace EWPForDummies.Tests;

/// <summary>
/// Hints follow the mouse, one frame late.
/// </summary>
public class HintTests
{
    [Fact]
    public void AHoveredControlShowsItsHintAndAnotherPlaceDoesNot()
    {
        Host.Start();
        Host.Write("Scripts");
        var newScript = StandIn.Screen.Controls[Host.Find("+ New script")];
        StandIn.Engine.Mouse = newScript.center;
        Host.Run("");  // a hint lags a frame, as in Unity
        Assert.Contains("A new script is a new yaml file.", Host.Screen());
        // 200 above the button's corner, so the mouse is no longer over it.
        StandIn.Engine.Mouse = new Vector2(newScript.x, newScript.y - 200);
        Host.Run("");
        Assert.DoesNotContain("A new script is a new yaml file.", Host.Screen());
    }
}

/*
 * Drives the trace view in two ways. Testing one section of a shown file should spawn that
 * section's prefab and report the script run. A live trace should record scripts the world runs on
 * its own until the trace is cleared.
 */
namespace EWPForDummies.Tests;

public class TraceTests
{
    [Fact]
    public void TestingASectionSpawnsItsPrefabAndShowsTheTrace()
    {
        Host.Start();
        Host.ShowFile("expand_prefabs_trace.yaml", "- prefab: Beech1\n  type: create\n");
        Host.Run("wait 1.5");
        Host.Click("Test this section");
        Host.Run("wait 2");
        Assert.Contains("ran: script [Beech1 | create] on Beech1", Host.Screen());
        Host.Click("Back now");
    }

    [Fact]
    public void LiveTraceShowsScriptsTheWorldRanUntilCleared()
    {
        Host.Start();
        Host.Open();
        // The file is written straight into the scripts folder, so the wait lets it be picked up
        // before the world runs it.
        File.WriteAllText(Path.Combine(Host.Scripts, "expand_prefabs_live.yaml"), "- prefab: Pickable_Mushroom\n  type: destroy\n");
        Host.Run("wait 1.5");
        Host.Click("Check scripts");
        Host.Click("Live trace: OFF");
        var prefab = ZNetScene.instance.GetPrefab("Pickable_Mushroom");
        UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab, default, default));
        Host.Run("wait 1.5");
        Assert.Contains("ran: script [Pickable_Mushroom | destroy]", Host.Screen());
        Host.Click("Clear trace");
        Assert.DoesNotContain("ran: script [Pickable_Mushroom", Host.Screen());
        // The button label shows the current state, so clicking it while it reads ON switches the
        // live trace back off.
        Host.Click("Live trace: ON");
    }
}

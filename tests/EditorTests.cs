/*
 * Drives the script editor through the Drop extra loot template to check four things: parameter
 * help, which argument rows a spawn offers, the preview's floating place, and the left-list
 * search. Loot opens a fresh script from that template. A test can therefore call it again to
 * start over after a popup is left open.
 */
using UIScriptingForEWP;

namespace EWPForDummies.Tests;

/// <summary>The writer's helpers: parameter help, where the preview sits, and the search.</summary>
public class EditorTests
{
    static void Loot()
    {
        Host.Write("Scripts");
        Host.Click("New", true);
        Host.Click("Drop extra loot");
    }

    [Fact]
    public void ParameterHelpExplainsAndListsTheParameters()
    {
        Host.Start();
        Loot();
        Host.Click("What are parameters?");
        Assert.Contains("<par0> is the 1st word", Host.Screen());
        // + par lists the parameters the trigger offers; this trigger has none.
        Host.Click("+ par");
        Assert.Contains("[<par>   empty: this trigger has no parameters]", Host.Screen());
        Loot();
        Host.Run($"scroll {Host.Find("TrophyFrostTroll")} 5");
        // The trailing '<' stays in the field, and the picked <par> is added after it, giving
        // 0,0,1<par>.
        Host.Type("pos ", "0,0,1<");
        Host.Click("<par>  - empty");
        Assert.Contains("pos: 0,0,1<par>", Host.Screen());
    }

    [Fact]
    public void AnEmptiedSpawnPrefabKeepsItsRowAndIsNotOfferedAgain()
    {
        Host.Start();
        Loot();
        Host.Run($"scroll {Host.Find("TrophyFrostTroll")} 5");
        // Clicks the control numbered right after the TrophyFrostTroll one, which brings up the
        // 'What to spawn' help.
        Host.Run($"click {Host.Find("TrophyFrostTroll") + 1}");
        Assert.Contains("What to spawn", Host.Screen());
        Host.Click("+ Add argument");
        var screen = Host.Screen();
        Assert.Contains("[rot]", screen);
        // prefab already has its row, even emptied, so Add argument offers rot but not prefab
        // again.
        Assert.DoesNotContain("[prefab]", screen);
    }

    [Fact]
    public void ThePreviewFloatsInAPanelOfItsOwn()
    {
        Host.Start();
        Loot();
        Assert.Contains("What Save writes, exactly.", Host.Screen());
        Host.Run("config Layout.Preview place Floating");
        // The split gives exactly two parts only when one window with that id is drawn; the second
        // part holds its yaml.
        var floating = Host.Screen().Split("== window 21990 at");
        Assert.Equal(2, floating.Length);
        Assert.Contains("- prefab: Troll", floating[1]);
        // Puts the setting back so later tests see the preview in its Auto place.
        Plugin.PreviewPlace.Value = "Auto";
    }

    [Fact]
    public void TheSearchNarrowsTheLeftList()
    {
        Host.Start();
        File.WriteAllText(Path.Combine(Host.Scripts, "expand_prefabs_aafindme.yaml"), "- prefab: Boar\n  type: create\n");
        File.WriteAllText(Path.Combine(Host.Scripts, "expand_prefabs_aaother.yaml"), "- prefab: Wood\n  type: create\n");
        Host.Write("Scripts");
        Assert.Contains("aaother  (1)", Host.Screen());
        // An empty 'after' matches at the start, so the text goes into the first field on the
        // screen, the search box.
        Host.Type("", "aafindme");
        var screen = Host.Screen();
        Assert.Contains("aafindme  (1)", screen);
        Assert.DoesNotContain("aaother  (1)", screen);
    }
}

/*
 * Checks how files written in older forms are handled. A fix shows a section before and after and
 * rewrites it in the file. Nearby objects given as one line are carried by the writer into list
 * form. A mixed file is read by EWP without errors, and its last section is saved in place.
 */
namespace EWPForDummies.Tests;

public class UpgradeTests
{
    [Fact]
    public void FixItShowsBeforeAndAfterAndReplaceItRewritesTheLine()
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_old.yaml", "- prefab: Boar\n  type: damage\n");
        Host.Click("Fix it");
        var screen = Host.Screen();
        // The screen shows a section's lines inside braces, joined by " / ", so this brace holds
        // the old type line and the next one holds the suggested "state, damage".
        Assert.Contains("{- prefab: Boar /   type: damage / }", screen);
        Assert.Contains("{- prefab: Boar /   type: state, damage / }", screen);
        Host.Click("Replace it");
        Assert.Equal("- prefab: Boar\n  type: state, damage\n", File.ReadAllText(file));
    }

    [Fact]
    public void ObjectsGivenAsOneLineAreKeptInTheWriter()
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_objects.yaml", "- prefab: Boar\n  type: create\n  objects: Wolf, 10\n");
        Assert.Contains("Older way of writing: nearby objects as one line", Host.Screen());
        Host.Click("Edit in writer");
        Host.Click("Save script");
        // Saving turns "objects: Wolf, 10" into a list whose entries begin with "- prefab: Wolf".
        Assert.Contains("objects:\n  - prefab: Wolf\n", File.ReadAllText(file));
    }

    [Fact]
    public void AFileInTheOlderWaysIsReadByEwpAndASectionSavedInPlace()
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_older.yaml", "- prefab: Boar\n  type: create\n  spawns: Wood, 0,0,1\n  spawnDelay: 2\n"
            + "- prefab: Stone\n  type: create\n  objects:\n  - Boar, 10\n- prefab: Beech1\n  type: destroy\n  spawn: Wood\n");
        Host.Run("wait 1.5");
        Host.Click("Read files again");
        var screen = Host.Screen();
        Assert.DoesNotContain("is not a setting", screen);
        Assert.DoesNotContain("Exception during deserialization", screen);
        Assert.Contains("Older way of writing: spawns / swaps", screen);
        // ClickLast picks the button of the last section, the Beech1 one with "spawn: Wood", so
        // the edit and save apply to that section, as the EndsWith check shows.
        Host.ClickLast("Edit in writer");
        Host.Click("Switch to chance");
        Host.Click("Save script");
        Assert.Contains("Saved in place", Host.Screen());
        Assert.EndsWith("- prefab: Beech1\n  type: destroy\n  chance: 0.5\n  spawn:\n  - prefab: Wood\n", File.ReadAllText(file));
    }
}

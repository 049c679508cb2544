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
        Host.Click("Edit in writer");
        Host.Click("Save script");
        Assert.Contains("objects:\n  - prefab: Wolf\n", File.ReadAllText(file));
    }
}

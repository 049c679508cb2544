using UIScriptingForEWP;

namespace EWPForDummies.Tests;

public class WriteTests
{
    [Fact]
    public void GuidedNewScriptIsSavedIntoAFileEwpReads()
    {
        Host.Open();
        Host.Click("Write", true);
        Host.Click("+ New script");
        Host.Type("expand_prefabs_", "guided");
        Host.Click("click to pick...");
        Host.Type("prefab ", "Boar");
        Host.Click("Boar", true);
        Host.Click("click to pick...");
        Host.Click("create   when");
        Host.Click("Save script");
        Host.Run("wait 1.5");
        string file = Path.Combine(Host.Scripts, "expand_prefabs_guided.yaml");
        Assert.Contains("- prefab: Boar\n  type: create", File.ReadAllText(file));
        Assert.Contains(Host.Log, l => l.Contains("Reloaded") && l.Contains("Expand World Prefabs"));
    }
}

namespace EWPForDummies.Tests;

public class CheckTests
{
    static string CheckTab(string file, string yaml)
    {
        Host.Open();
        File.WriteAllText(Path.Combine(Host.Scripts, file), yaml);
        Host.Click("Check scripts");
        Host.Click("Read files again");
        Host.Click(Path.GetFileNameWithoutExtension(file).Replace("expand_prefabs_", "").Replace("expand_data_", "") + " ");
        return Host.Screen();
    }

    [Fact]
    public void ListsServerFilesAndReportsAMisspeltKey()
    {
        Host.Start();
        var screen = CheckTab("expand_prefabs_check.yaml", "- prefab: Boar\n  type: create\n  pokee: x\n");
        Assert.Contains("'pokee' is not a setting Expand World Prefabs knows", screen);
        Assert.Contains("Rename it to 'poke'", screen);
        Host.Run("wait 1.5");
        Host.Click("Read files again");
        Assert.Contains("expand_prefabs_check.yaml: Property 'pokee' not found", Host.Screen());
    }

    [Fact]
    public void AGroupNoFileUsesGetsANoteThatIsNoProblem()
    {
        Host.Start();
        File.WriteAllText(Path.Combine(Host.Scripts, "expand_prefabs_usesgroup.yaml"), "- prefab: <usedgroup>\n  type: create\n");
        var screen = CheckTab("expand_data_groups.yaml",
            "- valueGroup: usedgroup\n  values:\n  - Boar\n- valueGroup: lonelygroup\n  values:\n  - Wood\n");
        Assert.Contains("No file we read uses group 'lonelygroup'", screen);
        Assert.DoesNotContain("uses group 'usedgroup'", screen);
        Assert.Contains("groups ok", screen);
    }
}

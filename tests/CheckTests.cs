/*
 * Checks the Check tab's report on server files. It covers a misspelt key with its suggested
 * rename and a yaml parse error after the file changes. It also checks that no note appears for
 * keys a script saves, for keys held only in EWP data, or for groups some file uses. Files are
 * written through Host.ShowFile, which opens that file's card.
 */
namespace EWPForDummies.Tests;

public class CheckTests
{
    [Fact]
    public void ListsServerFilesAndReportsAMisspeltKey()
    {
        Host.Start();
        string path = Host.ShowFile("expand_prefabs_check.yaml", "- prefab: Boar\n  type: create\n  pokee: x\n");
        var screen = Host.Screen();
        Assert.Contains("'pokee' is not a setting Expand World Prefabs knows", screen);
        Assert.Contains("Rename it to 'poke'", screen);
        // An unclosed flow sequence, so the next read of this file fails to parse.
        File.WriteAllText(path, "- prefab: Boar\n  type: [create\n");
        // Lets frames pass before the files are read again.
        Host.Run("wait 1.5");
        Host.Click("Read files again");
        Assert.Contains("error: expand_prefabs_check.yaml: While parsing", Host.Screen());
    }

    [Fact]
    public void AKeyWithAnUnderscoreThatAScriptSavesIsNoProblem()
    {
        Host.Start();
        // save++_boar_kills saves boar_kills, which contains an underscore, so the keys rule
        // naming boar_kills must not draw the unsaved-key note.
        Host.ShowFile("expand_prefabs_keys.yaml", "- prefab: Boar\n  type: destroy\n  commands:\n  - say <save++_boar_kills> <save++_deaths>\n"
            + "- prefab: Boar\n  type: create\n  keys: boar_kills 1;10\n");
        Assert.DoesNotContain("no script ever saves it", Host.Screen());
    }

    [Fact]
    public void AKeyThatOnlyEwpDataHoldsIsKnownBeforeTheKeysTabOpens()
    {
        Host.Start();
        // visits exists only in EWP's data storage, under a player id prefix, and the Keys tab has
        // not been opened yet.
        Service.DataStorage.SetValue("76561198011111111/visits", "3");
        Host.ShowFile("expand_prefabs_visits.yaml", "- prefab: Boar\n  type: create\n  keys: visits 5;100\n"
            + "- prefab: Beech1\n  type: destroy\n  commands:\n  - say <save++_tree_cut_count>\n");
        Assert.DoesNotContain("no script ever saves it", Host.Screen());
    }

    [Fact]
    public void AGroupNoFileUsesGetsANoteThatIsNoProblem()
    {
        Host.Start();
        // Written directly, not through ShowFile, so that when the groups file is read, usedgroup
        // has a user and lonelygroup has none.
        File.WriteAllText(Path.Combine(Host.Scripts, "expand_prefabs_usesgroup.yaml"), "- prefab: <usedgroup>\n  type: create\n");
        Host.ShowFile("expand_data_groups.yaml",
            "- valueGroup: usedgroup\n  values:\n  - Boar\n- valueGroup: lonelygroup\n  values:\n  - Wood\n");
        var screen = Host.Screen();
        Assert.Contains("No file we read uses group 'lonelygroup'", screen);
        Assert.DoesNotContain("uses group 'usedgroup'", screen);
        Assert.Contains("groups ok", screen);
    }
}

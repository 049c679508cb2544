/*
 * Tests the Write tab's Data mode against the plug-in's own file expand_data_EWPForDummies.yaml.
 * It covers saving from a template and deleting after a confirm popup. It checks that the list
 * stays in step with a file that already held an entry, and that an open server entry is not
 * flagged as a duplicate of itself. It also covers making a new preset from a data field in a
 * script.
 */
namespace EWPForDummies.Tests;

public class DataTests
{
    static string MyData => Path.Combine(Host.Scripts, "expand_data_EWPForDummies.yaml");

    [Fact]
    public void ADataEntryIsSavedFromATemplateAndDeletedAfterAConfirm()
    {
        Host.Start();
        Host.Write("Data");
        Host.Click("Creature level / stars");
        Host.Click("Save *");
        // The Creature level template saves as two_stars with level 3, at the end of the file.
        Assert.EndsWith("- name: two_stars\n  ints:\n  - level, 3\n", File.ReadAllText(MyData));
        Host.Expand("mine");
        Host.Click("two_stars", true);
        Host.Click("Delete");
        Assert.Contains("Delete this entry?", Host.Screen());
        // ClickLast picks the Delete drawn last, the one in the confirm popup rather than the
        // first Delete.
        Host.ClickLast("Delete");
        Assert.DoesNotContain("two_stars", File.ReadAllText(MyData));
    }

    [Fact]
    public void TheListFollowsASaveAndADeleteInAnOwnFileAlreadyRead()
    {
        Host.Start();
        // The file already holds one_star before the tab opens, so after saving and deleting
        // two_stars the list must still show one_star.
        File.WriteAllText(MyData, "- name: one_star\n  ints:\n  - level, 2\n");
        Host.Write("Data");
        Host.Click("Creature level / stars");
        Host.Click("Save *");
        Host.Expand("mine");
        Host.Click("two_stars", true);
        Host.Click("Delete");
        Host.ClickLast("Delete");
        var screen = Host.Screen();
        Assert.DoesNotContain("two_stars", screen);
        Assert.Contains("one_star", screen);
    }

    [Fact]
    public void AServerEntryOpenIsNoDuplicateOfItselfAfterARead()
    {
        Host.Start();
        File.WriteAllText(Path.Combine(Host.Scripts, "expand_data_x.yaml"), "- name: boar_lvl3\n  ints:\n  - level, 3\n");
        Host.Write("Data");
        Host.Expand("x");
        Host.Click("boar_lvl3", true);
        // A fresh check while the entry is open must not report it as a duplicate of itself.
        UIScriptingForEWP.Net.Rpc.RequestCheck();
        Assert.DoesNotContain("is also a data entry", Host.Screen());
    }

    [Fact]
    public void ANewDataPresetFromADataFieldIsSavedAndFillsTheField()
    {
        Host.Start();
        Host.Write("Scripts");
        Host.Click("New", true);
        Host.Click("Change a creature when it spawns");
        Host.Run($"scroll {Host.Find("true")} 3");
        // Focuses the data field holding int, level, 2 so that its choices include New data
        // preset.
        Host.Run($"click {Host.Find("int, level, 2")}");
        Host.Run($"type {Host.Find("int, level, 2", exact: true, field: true)}");
        Host.Click("New data preset...");
        Assert.Contains("New data entry", Host.Screen());
        Host.Click("Save data entry");
        // Saved presets are named my_data_ followed by digits; the field should then read data:
        // with that name.
        string saved = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(MyData), @"- name: (my_data_\d+)").Groups[1].Value;
        Assert.NotEmpty(saved);
        Assert.Contains("data: " + saved, Host.Screen());
    }
}

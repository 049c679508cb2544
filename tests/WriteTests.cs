/*
 * Drives the script writer from start to save. It covers a guided new script, editing a shown
 * section in place and adding another, a save refused after the file changed on disk, a two-line
 * command and typed biomes written back as read, a template filling the editor, and the section
 * menu's move and duplicate. The helpers pick an object and trigger, or build a two-section file
 * and apply one menu item. Most cases then compare the saved file's text exactly.
 */
using UIScriptingForEWP;

namespace EWPForDummies.Tests;

public class WriteTests
{
    /// <summary>The guide's first two steps: the object, then when the script runs.</summary>
    static void PickObjectAndTrigger(string prefab, string trigger)
    {
        Host.Click("click to pick...");
        Host.Type("prefab ", prefab);
        // The typed name must appear in braces, as a search result, before it can be clicked.
        Assert.Contains("{" + prefab + "}", Host.Screen());
        Host.Click(prefab, true);
        Host.Click("click to pick...");
        // Trigger options are labelled with the trigger name, three spaces and "when".
        Host.Click(trigger + "   when");
    }

    [Fact]
    public void GuidedNewScriptIsSavedIntoAFileEwpReads()
    {
        Host.Start();
        Host.Write("Scripts");
        Host.Click("+ New script");
        Host.Type("expand_prefabs_", "guided");
        PickObjectAndTrigger("Boar", "create");
        Host.Click("Save script");
        Host.Run("wait 1.5");
        string file = Path.Combine(Host.Scripts, "expand_prefabs_guided.yaml");
        Assert.Contains("- prefab: Boar\n  type: create", File.ReadAllText(file));
        // Saving should also make Expand World Prefabs reload, which the log reports.
        Assert.Contains(Host.Log, l => l.Contains("Reloaded") && l.Contains("Expand World Prefabs"));
    }

    [Fact]
    public void AnExistingSectionIsEditedInPlaceAndANewSectionAdded()
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_edit.yaml", "- prefab: wood_wall\n  type: create\n  spawn:\n  - prefab: Wood\n");
        Host.Click("Edit in writer");
        Host.Click("Switch to chance");
        Host.Click("Save script");
        // Saving an imported section adds a "# Imported script" header line and writes chance
        // before spawn.
        Assert.Equal("# Imported script\n- prefab: wood_wall\n  type: create\n  chance: 0.5\n  spawn:\n  - prefab: Wood\n", File.ReadAllText(file));
        Host.Click("+ New section");
        PickObjectAndTrigger("Wood", "destroy");
        Host.Click("Save script");
        // A new section is appended after a blank line under a "# prefab - trigger" heading.
        Assert.EndsWith("  - prefab: Wood\n\n# Wood - destroy\n- prefab: Wood\n  type: destroy\n", File.ReadAllText(file));
    }

    [Fact]
    public void ASaveRefusedAsTheFileChangedOnDiskShowsTheRefusal()
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_edit.yaml", "- prefab: wood_wall\n  type: create\n");
        Host.Click("Edit in writer");
        // Changing the file after the writer has read it, but before saving, must make the save
        // refuse and name the file.
        File.WriteAllText(file, "- prefab: Boar\n  type: create\n");
        Host.Click("Switch to chance");
        Host.Click("Save script");
        Assert.Contains("Not upgraded: that script changed in expand_prefabs_edit.yaml since it was read.", Host.Screen());
    }

    [Fact]
    public void ACommandOfTwoLinesIsSavedBackAsEwpReadsIt()
    {
        Host.Start();
        // The command is a quoted string holding an escaped \n, so the saved file must keep it as
        // the same single quoted line.
        string yaml = "- prefab: Boar\n  type: create\n  exec:\n  - command: \"say one\\nsay two\"\n";
        string file = Host.ShowFile("expand_prefabs_lines.yaml", yaml);
        Host.Click("Edit in writer");
        Host.Click("Save script");
        Assert.Equal("# Imported script\n" + yaml, File.ReadAllText(file));
    }

    [Fact]
    public void TypedBiomesKeepTheirCommaUntilTheNextName()
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_biomes.yaml", "- prefab: Boar\n  type: create\n  biomes: Meadows\n");
        Host.Click("Edit in writer");
        Host.Click("type a mod biome");
        // Finds the text field that currently holds "Meadows"; a trailing comma typed there must
        // stay while the next name is still to come.
        Host.Run($"type {Host.Find("Meadows", exact: true, field: true)} Meadows,");
        Assert.Contains("{Meadows,}", Host.Screen());
        Host.Run($"type {Host.Find("Meadows,", exact: true, field: true)} Meadows, MyBiome");
        Host.Click("Save script");
        Assert.Contains("  biomes: Meadows, MyBiome\n", File.ReadAllText(file));
    }

    [Fact]
    public void ATemplateFillsTheEditor()
    {
        Host.Start();
        Host.Write("Scripts");
        Host.Click("New", true);
        Host.Click("Replace a prefab");
        Assert.Contains("- prefab: Boar /   type: create /   swap: /   - prefab: Wolf", Host.Screen());
    }

    /// <summary>A file of two sections, "first" and "second", with an item of one section's menu
    /// chosen in the writer; gives the file's text after it.</summary>
    static string AfterSectionMenu(string section, string item)
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_menu.yaml", "# first\n- prefab: Boar\n  type: create\n\n# second\n- prefab: Wood\n  type: create\n");
        Host.Click("Edit in writer");
        // Right-clicking a section's heading opens that section's menu.
        Host.Run("rclick " + Host.Find(section, null, true));
        Host.Click(item);
        return File.ReadAllText(file);
    }

    [Fact]
    public void TheSectionMenuMovesASectionUp()
    {
        Assert.Equal("# second\n- prefab: Wood\n  type: create\n\n# first\n- prefab: Boar\n  type: create\n", AfterSectionMenu("second", "Move up"));
    }

    [Fact]
    public void TheSectionMenuDuplicatesASectionBetweenBlankLines()
    {
        // The copy gets " (copy)" added to its heading and sits between blank lines, right after
        // the section it copies.
        Assert.Equal("# first\n- prefab: Boar\n  type: create\n\n# first (copy)\n- prefab: Boar\n  type: create\n\n# second\n- prefab: Wood\n  type: create\n",
            AfterSectionMenu("first", "Duplicate"));
    }
}

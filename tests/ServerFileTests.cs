/*
 * Works on one server file through its card on the Check tab. It edits the whole text, follows a
 * poke link between two sections, copies the file into the plug-in's own scripts file, and removes
 * a copied section. Poker has two sections: the first pokes Wood and the second reacts to that
 * poke, which gives the link test both directions.
 */
namespace EWPForDummies.Tests;

/// <summary>Work on a server file from its Check card: as text, by its poke links, and copied in.</summary>
public class ServerFileTests
{
    /// <summary>
    /// The comment lines name the sections, and the blank line separates them.
    /// </summary>
    const string Poker = "# poker\n- prefab: Boar\n  type: create\n  poke:\n  - prefab: Wood\n    pars: hello\n\n# poked\n- prefab: Wood\n  type: poke\n  exec:\n  - command: say hi\n";

    [Fact]
    public void AWholeFileEditedAsTextIsSavedInPlace()
    {
        Host.Start();
        string file = Host.ShowFile("expand_prefabs_astext.yaml", Poker);
        Host.Click("Edit in text");
        // Newlines go in escaped, as a backslash and n, inside the one-line type command.
        Host.Run($"type {Host.Find("# poker", field: true)} {Poker.Replace("hello", "bye").Replace("\n", "\\n")}");
        Host.Click("Save in place");
        Assert.Equal(Poker.Replace("hello", "bye"), File.ReadAllText(file));
    }

    [Fact]
    public void APokeLinkOpensTheOtherSection()
    {
        Host.Start();
        Host.ShowFile("expand_prefabs_links.yaml", Poker);
        var screen = Host.Screen();
        Assert.Contains("Pokes:  ", screen);
        Assert.Contains("Poked by:  ", screen);
        // links Script 2 is the file's second section; it opens under its comment name, poked.
        Host.Click("links Script 2");
        Assert.Contains("Editing 'poked' in links.", Host.Screen());
    }

    [Fact]
    public void AServerFileIsCopiedIntoMyScripts()
    {
        Host.Start();
        Host.ShowFile("expand_prefabs_imp.yaml", "# one\n- prefab: Boar\n  type: create\n\n# two\n- prefab: Wood\n  type: destroy\n");
        Host.Click("Copy whole file into my scripts");
        string mine = File.ReadAllText(Path.Combine(Host.Scripts, "expand_prefabs_EWPForDummies.yaml"));
        // Each copied section gains a UIS line with its name and a UISDATA line before its rule.
        Assert.Matches(@"# UIS:\w+ one\n# UISDATA:\S+\n- prefab: Boar\n  type: create", mine);
        Assert.Matches(@"# UIS:\w+ two\n# UISDATA:\S+\n- prefab: Wood\n  type: destroy", mine);
    }

    [Fact]
    public void ACopiedSectionIsRemovedFromMyScriptsAfterAConfirm()
    {
        Host.Start();
        Host.ShowFile("expand_prefabs_imp.yaml", "# one\n- prefab: Boar\n  type: create\n");
        Host.Click("Copy whole file into my scripts");
        Host.Write("Scripts");
        Host.Click("Remove section");
        // Removing a section asks first; ClickLast confirms in the popup.
        Assert.Contains("Delete this script?", Host.Screen());
        Host.ClickLast("Delete");
        Assert.DoesNotContain("prefab: Boar", File.ReadAllText(Path.Combine(Host.Scripts, "expand_prefabs_EWPForDummies.yaml")));
    }
}

/*
 * Calls the plug-in's EWP helpers directly. Check validates rule or group yaml with EWP's own
 * types and gives null when the text passes. ParseGeneric turns yaml into lists and dictionaries,
 * or gives null with an error. SavedKeys sets and reads keys kept in ewp_data.yaml.
 */
using System.Collections;
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;

namespace EWPForDummies.Tests;

/// <summary>The plug-in's side of EWP: its checks with EWP's own types, and its saved keys.</summary>
public class EwpTests
{
    [Fact]
    public void ARuleWithAMisspeltKeyIsRejectedWithAGuess()
    {
        Host.Start();
        // The second argument is false for rule text here; only the value group text below passes
        // true.
        Assert.Null(EwpYaml.Check("- prefab: Boar\n  type: create\n  poke:\n  - prefab: Wood\n", false));
        string err = EwpYaml.Check("- prefab: Boar\n  type: create\n  pokee: x\n", false);
        Assert.Contains("Line 3: 'pokee' is not a setting", err);
        Assert.Contains("Did you mean 'poke'?", err);
        Assert.Contains("'prefabb' is not a setting", EwpYaml.Check("- prefab: Boar\n  type: create\n  spawn:\n  - prefabb: Wood\n", false));
        Assert.Contains("a value has the wrong form", EwpYaml.Check("- prefab: Boar\n  type: create\n  chance: lots\n", false));
        Assert.Null(EwpYaml.Check("- valueGroup: g\n  values:\n  - Boar\n", true));
    }

    [Fact]
    public void ARuleFileIsReadIntoListsAndMaps()
    {
        Host.Start();
        var list = (IList)EwpYaml.ParseGeneric("- prefab: Boar\n  spawn:\n  - prefab: Wood\n", out string error);
        Assert.Null(error);
        var rule = (IDictionary)list[0];
        Assert.Equal("Boar", rule["prefab"]);
        Assert.Equal("Wood", ((IDictionary)((IList)rule["spawn"])[0])["prefab"]);
        // An unclosed flow sequence gives null and sets the error.
        Assert.Null(EwpYaml.ParseGeneric("- prefab: [", out error));
        Assert.NotNull(error);
    }

    [Fact]
    public void ASavedKeySetIsReadBackLive()
    {
        Host.Start();
        // Set gives null on success and a message when nothing changed.
        Assert.Null(SavedKeys.Set("boss_killed", "1"));
        var keys = SavedKeys.Read(out bool live);
        Assert.True(live);
        Assert.Contains(keys, k => k.Key == "boss_killed" && k.Value == "1");
        Assert.Contains("boss_killed", File.ReadAllText(Path.Combine(Host.Scripts, "ewp_data.yaml")));
        // A wildcard is refused because Set changes one exact key.
        Assert.Equal("Not changed: pick one exact key.", SavedKeys.Set("boss_*", "1"));
    }
}

/*
 * Tests the Write tab's Groups and Keys modes: a group template saved to the plug-in's data file,
 * and a saved key changed through the tab and then deleted after a confirm.
 */
using UIScriptingForEWP.Model;
using UIScriptingForEWP.Net;

namespace EWPForDummies.Tests;

/// <summary>The Write tab's other modes: value groups and EWP's saved keys.</summary>
public class LibraryTests
{
    [Fact]
    public void AValueGroupIsSavedFromATemplate()
    {
        Host.Start();
        Host.Write("Groups");
        Host.Click("Ores");
        Host.Click("Save *");
        Assert.Contains("- valueGroup: ores\n  values:\n  - rock4_copper\n", File.ReadAllText(Path.Combine(Host.Scripts, "expand_data_EWPForDummies.yaml")));
        // A map holding only a comma-separated 'value' gives entries for the items after the
        // first, so bosses is not among them.
        var old = DataTools.FromMap(new Dictionary<string, object> { ["value"] = "bosses, Eikthyr, gd_king" });
        Assert.Equal(new[] { "Eikthyr", "gd_king" }, old.Entries.Select(e => e.Get("value")));
    }

    [Fact]
    public void ASavedKeyIsChangedAndDeletedAfterAConfirm()
    {
        Host.Start();
        SavedKeys.Set("1001/kills", "5");
        Host.Write("Keys");
        Host.Click("Refresh from the server");
        // Types 7 into the first field after the key's text.
        Host.Type("kills", "7");
        Host.Click("Set", true);
        Assert.Contains("'1001/kills' becomes '7'.", Host.Screen());
        Host.Click("Change", true);
        Assert.Contains(SavedKeys.Read(out _), k => k.Key == "1001/kills" && k.Value == "7");
        // The control after the field showing 7 is that key's delete button; ClickLast then
        // confirms in the popup.
        Host.Run($"click {Host.Find("7", field: true) + 1}");
        Host.ClickLast("Delete");
        Assert.DoesNotContain(SavedKeys.Read(out _), k => k.Key == "1001/kills");
    }
}

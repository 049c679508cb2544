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
        Assert.EndsWith("- name: two_stars\n  ints:\n  - level, 3\n", File.ReadAllText(MyData));
        Host.Expand("mine");
        Host.Click("two_stars", true);
        Host.Click("Delete");
        Assert.Contains("Delete this entry?", Host.Screen());
        Host.ClickLast("Delete");
        Assert.DoesNotContain("two_stars", File.ReadAllText(MyData));
    }
}

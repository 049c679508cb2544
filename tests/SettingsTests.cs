/*
 * Checks settings that change the window. An edited text in a language file shows, and an emptied
 * text falls back to English. The click debug option writes click and request lines to the log.
 * Each test restores the file or option in finally, since every test shares the same host.
 */
using UIScriptingForEWP;
using UIScriptingForEWP.Model;

namespace EWPForDummies.Tests;

public class SettingsTests
{
    [Fact]
    public void TheChosenLanguageFileGivesTheTextsAndEnglishFillsTheGaps()
    {
        Host.Start();
        // Every listed language has its cfg file in Loc.Dir.
        foreach (var lang in Loc.Languages) Assert.True(File.Exists(Path.Combine(Loc.Dir, lang + ".cfg")));
        string fr = Path.Combine(Loc.Dir, "fr.cfg");
        string kept = File.ReadAllText(fr);
        try
        {
            // An edit there is kept; an emptied text falls back to English.
            File.WriteAllText(fr, kept.Replace("tab_write = Écrire", "tab_write = Rédiger").Replace("tab_check_scripts = Vérifier les scripts", "tab_check_scripts ="));
            // The language switches first, so the window opened next reads the edited fr file.
            Host.Run("config General.Language fr");
            Host.Open();
            var screen = Host.Screen();
            Assert.Contains("Opacité", screen);
            Assert.Contains("[Rédiger]", screen);
            // tab_check_scripts was emptied, so its English text shows instead.
            Assert.Contains("[Check scripts]", screen);
        }
        finally
        {
            File.WriteAllText(fr, kept);
            Plugin.Language.Value = "en";
        }
    }

    [Fact]
    public void ClickDebugLogsTheFooterRectsAndRequests()
    {
        Host.Start();
        Host.Open();
        Host.Run("config Debug.Click debug true");
        try
        {
            Host.Click("Check scripts");
            Assert.Contains(Host.Log, l => l.Contains("[click] window"));
            Assert.Contains(Host.Log, l => l.Contains("Request EWPFD_Request"));
        }
        finally { Plugin.ClickDebug.Value = false; }
    }
}

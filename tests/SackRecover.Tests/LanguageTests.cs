/*
 * Checks three things. A system culture must pick a shipped language, every key the code uses must
 * exist in each resource set, and the main window must show each choice and save it in the
 * registry. Keys come from AppText's fields, RecoveryPhase's names and FileKind's names prefixed
 * with "Type".
 */
using System.Globalization;
using System.Resources;
using Microsoft.Win32;
using Xunit;

namespace SackRecover.Tests;

public class LanguageTests
{
    [Fact]
    public void SystemCultureChoosesTheShippedLanguage()
    {
        // es-AR falls back to es, pt-PT still maps to ptbr, and de-DE has no shipped language, so
        // it gets en.
        Assert.Equal("es", Language.ForSystem(new CultureInfo("es-AR")).Id);
        Assert.Equal("ptbr", Language.ForSystem(new CultureInfo("pt-PT")).Id);
        Assert.Equal("en", Language.ForSystem(new CultureInfo("de-DE")).Id);
    }

    [Fact]
    public void EveryLanguageHoldsEveryKey()
    {
        var resources = new ResourceManager("SackRecover.UiStrings", typeof(Language).Assembly);
        // The invariant set holds the English strings. tryParents is false, so each translated set
        // below is checked without falling back to English.
        var english = resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var named = typeof(AppText).GetFields().Select(field => (string)field.GetValue(null)!)
            .Concat(Enum.GetNames(typeof(RecoveryPhase)))
            .Concat(Enum.GetNames(typeof(FileKind)).Select(kind => "Type" + kind));
        Assert.All(named, key => Assert.NotNull(english.GetString(key)));
        foreach (var culture in new[] { "es", "pt-BR" })
        {
            var translated = resources.GetResourceSet(new CultureInfo(culture), true, false)!;
            Assert.All(english.Cast<System.Collections.DictionaryEntry>(),
                entry => Assert.NotNull(translated.GetString((string)entry.Key)));
        }
    }

    [Fact]
    public void WindowIsTranslatedInEachLanguageAndTheChoiceIsSaved()
    {
        foreach (var choice in Language.Choices)
        {
            Language.Change(choice);
            using var window = new MainWindow();
            Assert.Contains(Controls(window), control => control.Text == Language.Tr(AppText.ScanAll));
            // The choice's Id must be stored under HKEY_CURRENT_USER\Software\SackRecover, value
            // Language.
            Assert.Equal(choice.Id, Registry.GetValue(@"HKEY_CURRENT_USER\Software\SackRecover", "Language", null));
        }
        Language.Change(Language.Choices[1]);
        // The expected text is English, so Choices[1] must be English. Tr inserts the path into
        // the Saved text.
        Assert.Equal("Saved to C:\\x", Language.Tr(AppText.Saved, "C:\\x"));
    }

    /// <summary>
    /// Walks the window's controls recursively, listing each child before its descendants.
    /// </summary>
    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security;
using Microsoft.Win32;

namespace SackRecover;

// Runtime language selection and localized user-facing text.
internal static class Language
{
    private const string RegistryPath = "HKEY_CURRENT_USER\\Software\\SackRecover";

    private static readonly ResourceManager Resources =
        new("SackRecover.UiStrings", typeof(Language).Assembly);

    public static IReadOnlyList<Choice> Choices { get; } =
    [
        new("es", "Español", CultureInfo.GetCultureInfo("es-MX")),
        new("en", "English", CultureInfo.GetCultureInfo("en-US")),
        new("ptbr", "Português (Brasil)", CultureInfo.GetCultureInfo("pt-BR"))
    ];

    /// <summary>
    /// Initialized on first use of Language, so the saved or system language is chosen before any
    /// Tr call reads it.
    /// </summary>
    public static Choice Current { get; private set; } = Load();

    // Returns the shipped language matching the system culture, falling back to English.
    public static Choice ForSystem(CultureInfo systemCulture)
    {
        // Any other Portuguese locale, such as pt-PT, also maps to the Brazilian text; every
        // unmatched language gets English.
        var code = systemCulture.TwoLetterISOLanguageName switch
        {
            "es" => "es",
            "pt" => "ptbr",
            _ => "en"
        };
        // Single throws if an Id were duplicated or missing from Choices, so each code above must
        // appear exactly once.
        return Choices.Single(choice => choice.Id == code);
    }

    // Looks up key in the current UI language, substituting {0}, {1}, ... with args.
    public static string Tr(string key, params object[] args)
    {
        var text = Resources.GetString(key, Current.Culture)
            ?? throw new MissingManifestResourceException(key);
        // Without args the text is returned unformatted, so literal braces in it need no escaping.
        return args.Length == 0 ? text : string.Format(Current.Culture, text, args);
    }

    // Persists the user's choice so the selected UI language survives restarts.
    public static bool Change(Choice choice)
    {
        // Assigned before the write so the new language applies this session even when saving
        // fails and false is returned.
        Current = choice;
        try
        {
            Registry.SetValue(RegistryPath, "Language", choice.Id, RegistryValueKind.String);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // The selected language still works for the session if the value cannot be saved.
            return false;
        }
    }

    // Applies the saved or operating-system language without rewriting settings.
    private static Choice Load()
    {
        var systemChoice = ForSystem(CultureInfo.CurrentUICulture);
        try
        {
            var saved = Registry.GetValue(RegistryPath, "Language", null) as string;
            // An unknown, missing or non-string saved value matches no Id and falls back to the
            // system language.
            return Choices.FirstOrDefault(choice => choice.Id == saved) ?? systemChoice;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return systemChoice;
        }
    }

    // One language offered by the app; culture selects its UiStrings resource set.
    internal sealed record Choice(string Id, string Name, CultureInfo Culture);
}

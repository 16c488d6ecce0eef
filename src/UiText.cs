using System;
using System.Globalization;

namespace BelvaTia
{
    // Every user-facing text comes in Russian and English; the configured language picks one.
    internal static class UiText
    {
        internal static bool IsEnglish
        {
            get { return GameLanguage.GetConfigured() == "ENGLISH"; }
        }

        internal static string T(string ru, string en)
        {
            return IsEnglish ? en : ru;
        }
    }

    internal static class GameLanguage
    {
        // "RUSSIAN" or "ENGLISH": the choice saved by the flag buttons, else the system's UI language.
        internal static string GetConfigured()
        {
            string saved = LauncherSettings.Get("Language");
            if (saved == "RUSSIAN" || saved == "ENGLISH") return saved;
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "RUSSIAN" : "ENGLISH";
        }
    }
}

/*
 * Declares a contract for choosing a language and looking up strings by key.
 */
namespace Torletec.App.Services;

public interface ILocalizationService
{
    string CurrentLanguage { get; }
    string[] AvailableLanguages { get; }
    void SetLanguage(string language);
    string GetString(string key);
}

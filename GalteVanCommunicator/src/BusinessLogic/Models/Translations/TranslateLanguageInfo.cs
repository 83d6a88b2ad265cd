/*
 * A record struct pairing a language code and name with an integer id, compared by value.
 */
namespace GalteVan.Communicator.BusinessLogic.Models.Translations;

public record struct TranslateLanguageInfo(string LanguageCode,
                                           string LanguageName,
                                           int LanguageId);

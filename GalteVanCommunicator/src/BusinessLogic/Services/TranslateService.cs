using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Execution;
using GalteVan.Communicator.BusinessLogic.Models.Translations;
using GalteVan.Communicator.BusinessLogic.NetworkClients;

namespace GalteVan.Communicator.BusinessLogic.Services;

/// <summary>
/// Translates chat text through the server (home/translate), which takes and reports languages by
/// their server ids. The server also reports the source language it found, which is how a
/// language is detected. The selected language is the target offered for new translations.
/// </summary>
public class TranslateService
{
	/// <summary>
	/// The languages offered for translation, with the ids the server uses for them.
	/// </summary>
	private static readonly TranslateLanguageInfo[] m_languages =
	[
		new("en", "English", 1),
		new("ru", "Русский", 2),
		new("de", "Deutsch", 3),
		new("fr", "Français", 4),
		new("es", "Español", 5),
		new("it", "Italiano", 6),
		new("pt", "Português", 7),
		new("pl", "Polski", 8),
		new("uk", "Українська", 9),
		new("tr", "Türkçe", 10),
		new("zh", "中文", 11),
		new("ja", "日本語", 12),
	];

	private readonly ApplicationTokens m_applicationTokens;
	private readonly GalteVanHttpClient m_galteVanHttpClient;
	private readonly SettingsService m_settingsService;
	private readonly ILogger<TranslateService> m_logger;
	private TranslateLanguageInfo m_selectedLanguage;

	public TranslateService(ApplicationTokens applicationTokens, GalteVanHttpClient galteVanHttpClient, SettingsService settingsService, ILogger<TranslateService> logger)
	{
		m_applicationTokens = applicationTokens;
		m_galteVanHttpClient = galteVanHttpClient;
		m_settingsService = settingsService;
		m_logger = logger;
		m_selectedLanguage = m_languages[0];
	}

	/// <summary>
	/// Selects the user's own language from the login reply, when it is one of the offered ones.
	/// </summary>
	public void Initialize()
	{
		if (FindLanguage(m_settingsService.ServerSettings.LanguageId) is { } language)
			m_selectedLanguage = language;

		m_logger?.LogInformation($"Initialized translate service: {m_selectedLanguage.LanguageCode}");
	}

	public IReadOnlyList<TranslateLanguageInfo> GetLanguages()
	{
		return m_languages;
	}

	public TranslateLanguageInfo GetSelectedLanguage()
	{
		return m_selectedLanguage;
	}

	public void SetSelectedLanguage(string languageCode)
	{
		if (FindLanguage(languageCode) is { } language)
			m_selectedLanguage = language;
		else
			m_logger?.LogWarning($"Unknown translation language '{languageCode}'");
	}

	/// <summary>
	/// Returns the code of the language the server finds in the text, or null when it finds none.
	/// </summary>
	public async Task<string> DetectLanguageAsync(string text)
	{
		try
		{
			var translationData = await m_galteVanHttpClient.TranslateAsync(text, m_selectedLanguage.LanguageId, m_applicationTokens.Stopping).ConfigureAwait(false);
			return FindLanguage(translationData?.SourceLanguageId ?? 0)?.LanguageCode;
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, "Failed to detect language");
		}

		return null;
	}

	/// <summary>
	/// Without a source language the server finds it. Returns the translated text and the code of
	/// the source language, each null when unknown or when the translation failed.
	/// </summary>
	public async Task<(string TranslatedText, string SourceLanguage)> TranslateAsync(string text, string languageCode, string sourceLanguageCode = null)
	{
		try
		{
			if (FindLanguage(languageCode) is not { } targetLanguage)
			{
				m_logger?.LogWarning($"Unknown translation language '{languageCode}'");
				return (null, null);
			}

			var sourceLanguageId = sourceLanguageCode == null ? 0 : FindLanguage(sourceLanguageCode)?.LanguageId ?? 0;
			var translationData = await m_galteVanHttpClient.TranslateAsync(text, targetLanguage.LanguageId, m_applicationTokens.Stopping, sourceLanguageId).ConfigureAwait(false);
			return (translationData?.Text, FindLanguage(translationData?.SourceLanguageId ?? 0)?.LanguageCode);
		}
		catch (Exception ex)
		{
			m_logger?.LogError(ex, $"Failed to translate to '{languageCode}'");
		}

		return (null, null);
	}

	private static TranslateLanguageInfo? FindLanguage(int languageId)
	{
		return m_languages.Where(l => l.LanguageId == languageId).Cast<TranslateLanguageInfo?>().FirstOrDefault();
	}

	private static TranslateLanguageInfo? FindLanguage(string languageCode)
	{
		return m_languages.Where(l => l.LanguageCode == languageCode).Cast<TranslateLanguageInfo?>().FirstOrDefault();
	}
}

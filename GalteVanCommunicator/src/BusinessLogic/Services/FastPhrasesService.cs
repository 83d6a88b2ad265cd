/*
 * Splits a phrase into literal text and #…# placeholders, then renders the parts by asking a
 * callback for each placeholder's value. Parse and Render both log errors instead of throwing:
 * Parse falls back to adding the whole phrase as literal text, and Render returns what it built up
 * to the failure.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using GalteVan.Communicator.BusinessLogic.Models;

namespace GalteVan.Communicator.BusinessLogic.Services
{
	public class FastPhrasesService
	{
		private readonly ILogger m_logger;
		private readonly Regex m_regex;

		public FastPhrasesService(ILogger<FastPhrasesService> logger)
		{
			m_logger = logger;
			// A placeholder is a hash, one or more non-hash characters, then a hash, so "##" is
			// not matched and stays literal.
			m_regex = new Regex(@"#[^#]+#", RegexOptions.Compiled);
		}

		public string Render(IEnumerable<FastPhrasePart> parts, Func<string, string> getPlaceholderValue)
		{
			StringBuilder rendered = new StringBuilder();

			try
			{
				foreach (FastPhrasePart part in parts)
				{
					if (part.IsPlaceholder)
					{
						// The callback receives the placeholder with both hashes, such as
						// "#name#".
						string partValue = getPlaceholderValue.Invoke(part.Text);

						if (!string.IsNullOrEmpty(partValue))
							rendered.Append(partValue);
						else
							rendered.Append(part.Text);
					}
					else
					{
						rendered.Append(part.Text);
					}
				}
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error rendering fast phrase");
			}

			return rendered.ToString();
		}

		public List<FastPhrasePart> Parse(string phrase)
		{
			List<FastPhrasePart> phraseParts = [];

			try
			{
				int lastPhraseIndex = 0;

				// For "Hi #name#, bye" this gives "Hi ", the placeholder "#name#" and ", bye".
				foreach (Match match in m_regex.Matches(phrase))
				{
					if (match.Index > lastPhraseIndex)
						phraseParts.Add(new FastPhrasePart
						{
							IsPlaceholder = false,
							Text = phrase.Substring(lastPhraseIndex, match.Index - lastPhraseIndex),
						});

					phraseParts.Add(new FastPhrasePart()
					{
						IsPlaceholder = true,
						Text = match.Value,
					});

					lastPhraseIndex = match.Index + match.Length;
				}

				if (lastPhraseIndex < phrase.Length)
					phraseParts.Add(new FastPhrasePart()
					{
						IsPlaceholder = false,
						Text = phrase[lastPhraseIndex..],
					});
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, $"Error parsing fast phrase '{phrase}'");

				// Parts already added before the failure are kept, and the whole phrase follows
				// them.
				phraseParts.Add(new FastPhrasePart()
				{
					IsPlaceholder = false,
					Text = phrase,
				});
			}

			return phraseParts;
		}
	}
}

/*
 * Reads a typed value from a MAUI resource dictionary, logging and returning default(T) when the
 * key is missing, the value has another type, or the lookup throws.
 */
using System;
using Microsoft.Maui.Controls;
using GalteVan.Communicator.BusinessLogic.Logging;

namespace GalteVan.Communicator.BusinessLogic.Extensions;

public static class ResourcesExtensions
{
	public static T TryGetOrDefault<T>(this ResourceDictionary resources, String key)
	{
		try
		{
			if (resources.TryGetValue(key, out var value))
			{
				if (value is T result)
				{
					return result;
				}
				// OnPlatform<T> converts implicitly to the value set for the current platform.
				if (value is OnPlatform<T> onPlatform)
				{
					return onPlatform;
				}
			}
			UILogger.LogError($"Resource with key '{key}' not found or of incorrect type '{typeof(T)}', real type is '{value?.GetType()}'. Returning default value.");
			return default(T);
		}
		catch (Exception ex)
		{
			UILogger.LogError(ex, "Failed to get resource " + key + ".");
			return default(T);
		}
	}
}

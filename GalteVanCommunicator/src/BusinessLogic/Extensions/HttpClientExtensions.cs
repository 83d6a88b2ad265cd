/*
 * Sets the User-Agent sent by an HttpClient, removing any earlier value first so repeated calls
 * leave one entry; the legacy format omits the OS version.
 */
using System.Net.Http;
using Microsoft.Maui.Devices;

namespace GalteVan.Communicator.BusinessLogic.Extensions;

public static class HttpClientExtensions
{
	public static void SetGalteVanUserAgent(this HttpClient httpClient, Int32 build, Boolean legacy = false)
	{
		String value = (legacy ? $"GalteVan Communicator/4.0 (build: {build})" : $"{"GalteVan 4 Windows"}/4.0.{build} ({"Windows"} {DeviceInfo.VersionString})");
		httpClient.DefaultRequestHeaders.Remove("User-Agent");
		httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", value);
	}
}

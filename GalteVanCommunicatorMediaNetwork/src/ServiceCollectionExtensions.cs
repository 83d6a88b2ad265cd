/*
 * Registers the telephony services as singletons in a dependency injection container, including
 * one shared TelephonyOptions instance built from fixed numbers. It returns the same collection so
 * calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

namespace GalteVan.Communicator.MediaNetwork.Telephony
{
	public static class ServiceCollectionExtensions
	{
		public static IServiceCollection AddTelephony(this IServiceCollection services)
		{
			services.AddSingleton<TelephonyNetworkClient>()
				.AddSingleton<TelephonyProtocolManager>()
				.AddSingleton<TelephonySessionAuthenticator>()
				.AddSingleton<TelephonySessionPinger>()
				.AddSingleton(new TelephonyOptions(16384, 6, 443))
				.AddSingleton<NetMessagesSerializerFactory>();
			return services;
		}
	}
}

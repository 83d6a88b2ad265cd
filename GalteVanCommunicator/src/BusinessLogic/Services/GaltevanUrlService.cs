/*
 * Builds https links into the web application from the host stored in the authentication settings
 * that SettingsService holds. Each method reads the host at call time, so a changed host applies
 * to the next link without rebuilding the service. The host has its slashes trimmed and a fixed
 * path, with an id or query value, is appended to it. Any exception, such as a null host making
 * Trim throw, is logged and the method returns null instead of throwing.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Services
{
    public class GaltevanUrlService
    {
        #region Fields

        /// <summary>
        /// May be null, which is why every log call is null-conditional.
        /// </summary>
        private readonly ILogger m_logger;
        /// <summary>
        /// Read on every call rather than caching the host, so links follow the current
        /// authentication settings.
        /// </summary>
        private readonly SettingsService m_settingsService;

        #endregion

        #region Constructors

        public GaltevanUrlService(ILogger<GaltevanUrlService> logger, SettingsService settingsService)
        {
            m_logger=logger;
            m_settingsService=settingsService;
        }
        #endregion // Constructors

        #region Methods

        public string GetChatLink(long chatId)
        {
            try
            {
                // If the settings or host are null, the next line throws and the catch below turns
                // it into a null result.
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                // Trim('/') removes leading and trailing slashes, so a host stored with a trailing
                // slash does not produce a double slash before the path.
                return $@"https://{host.Trim('/')}/chat/link/{chatId}";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting chat link: {ex.Message}");
            }

            return null;
        }

        public string GetNewTaskLink(params long[] participantIds)
        {
            // The cast is needed to reach the IEnumerable overload; passing the long[] uncast
            // would bind to this params method again and recurse forever.
            return GetNewTaskLink((IEnumerable<long>)participantIds);
        }
        public string GetNewTaskLink(IEnumerable<long> participantIds)
        {
            try
            {
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                // Ids are comma-joined, so participants 1, 2 and 3 give a path ending in
                // assign/1,2,3; an empty sequence leaves the path ending in assign/, and a null
                // sequence makes string.Join throw, which returns null.
                return $@"https://{host.Trim('/')}/tasks/new/assign/{string.Join(',', participantIds)}";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting chat link: {ex.Message}");
            }

            return null;
        }

        public string GetProfileLink(long userId)
        {
            try
            {
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                return $@"https://{host.Trim('/')}/team/view/info/{userId}";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting profile link: {ex.Message}");
            }

            return null;
        }

        public string GetCreateContactLink(string phone)
        {
            try
            {
                // A null phone becomes an empty phone value rather than a failure.
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                // The phone number is URL encoded before it is inserted.
                return $@"https://{host.Trim('/')}/contacts/contact/new/0?phone={Uri.EscapeDataString(phone ?? string.Empty)}";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting create contact link: {ex.Message}");
            }

            return null;
        }
        public string GetCreateOrganizationLink(string phone)
        {
            try
            {
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                // Same shape as the contact link, with a null phone likewise sent as an empty
                // value.
                return $@"https://{host.Trim('/')}/clients/client/new/0?phone={Uri.EscapeDataString(phone ?? string.Empty)}";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting create organization link: {ex.Message}");
            }

            return null;
        }

        public string GetOrganizationLink(long clientId)
        {
            try
            {
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                // The tab=0 query is always appended after the client id.
                return $@"https://{host.Trim('/')}/clients/client/edit/{clientId}?tab=0";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting create organization link: {ex.Message}");
            }

            return null;
        }
        public string GetEmailLink(string email)
        {
            try
            {
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                // A null email interpolates as an empty string, leaving to= with no value.
                return $@"https://{host.Trim('/')}/email/new?to={email}";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting create organization link: {ex.Message}");
            }

            return null;
        }
        public string GetLink(string url)
        {
            try
            {
                string host=m_settingsService.AuthenticationSettings.GaltevanHost;
                // The relative url is trimmed of slashes at both ends, so /a/b/ becomes a/b and
                // exactly one slash joins it to the host; a null url throws and yields null.
                return $@"https://{host.Trim('/')}/{url.Trim('/')}";
            }
            catch(Exception ex)
            {
                m_logger?.LogError(ex, $"Error getting create organization link: {ex.Message}");
            }

            return null;
        }


        #endregion // Methods
    }
}

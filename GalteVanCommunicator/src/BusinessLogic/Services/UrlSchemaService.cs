/*
 * Registers URL schemes in the Windows registry so that opening a link of such a scheme starts
 * this application with the link as its argument. For each scheme, RegisterSchema checks the
 * current user's Software\Classes entry first and rewrites it if it exists but is wrong. Otherwise
 * it checks the machine-wide entry, then tries to write one machine-wide, and falls back to a
 * per-user entry. Writing and checking build the same expected values from
 * DirectoryHelper.AppPath, so a key is valid only if it points at the current executable path.
 * Failures are logged and are not thrown out of Register.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GalteVan.Communicator.BusinessLogic.Helpers;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class UrlSchemaService
{
    private readonly ILogger<UrlSchemaService> m_logger;

	/// <summary>
	/// Missing means no key was found; Invalid covers both a key whose values don't match and a key
	/// that could not be read.
	/// </summary>
	private enum SchemaRegistrationState
	{
		Missing,
		Valid,
		Invalid
	}

	private const string SCHEMA_PROTOCOL_KEY = "URL Protocol";

    public UrlSchemaService(ILogger<UrlSchemaService> logger)
	{
        m_logger = logger;
    }

	/// <summary>
	/// Catches and logs any exception, so a registry failure does not propagate to the caller.
	/// </summary>
	public void Register()
	{
		try
		{
			RegisterOnPlatform();
		}
		catch (Exception e)
		{
			m_logger.LogError(e, "Failed to register link schemas");
		}
	}

	private void RegisterOnPlatform()
	{
		// Own schemas
		RegisterSchema("twx");

		// known but not own schemas
		RegisterSchema("tel");
	}

	/// <summary>
	/// A per-user key that exists, whether valid or not, ends the method before the machine-wide
	/// key is read or written.
	/// </summary>
	private void RegisterSchema(string schema)
	{
		SchemaRegistrationState currentUserRegistrationState = GetSchemaRegistrationState(
			Registry.CurrentUser,
			$@"Software\Classes\{schema}",
			schema);

		if (currentUserRegistrationState == SchemaRegistrationState.Valid)
		{
			m_logger.LogInformation("'{0}:' schema is already registered for current user", schema);
			return;
		}

		// An invalid per-user key is only rewritten for the current user; no machine-wide attempt
		// follows, even if the rewrite fails.
		if (currentUserRegistrationState == SchemaRegistrationState.Invalid)
		{
			m_logger.LogWarning("'{0}:' schema has invalid per-user registration and will be fixed", schema);
			if (TryRegisterSchemaForCurrentUser(schema))
			{
				m_logger.LogInformation("Fixed '{0}:' schema registration for current user", schema);
			}
			else
			{
				m_logger.LogError("Failed to fix invalid per-user registration for '{0}:' schema", schema);
			}
			return;
		}

        SchemaRegistrationState localMachineRegistrationState = GetSchemaRegistrationState(
            Registry.LocalMachine,
            $@"Software\Classes\{schema}",
            schema);

        if (localMachineRegistrationState == SchemaRegistrationState.Valid)
		{
			m_logger.LogInformation("'{0}:' schema is already registered globally", schema);
			return;
		}

		// Reached when the per-user key is missing and the machine key is missing or invalid; if
		// this write fails, the per-user write below is tried.
		if (TryRegisterSchemaGlobal(schema))
		{
			m_logger.LogInformation("Registered '{0}:' schema globally", schema);
			return;
		}

		if (TryRegisterSchemaForCurrentUser(schema))
		{
			m_logger.LogInformation("Registered '{0}:' schema for current user", schema);
			return;
		}

		m_logger.LogError("Failed to register '{0}:' schema globally and for current user", schema);
	}

    /// <summary>
    /// A read error returns Invalid rather than Missing, so an unreadable per-user key takes the
    /// rewrite path in RegisterSchema.
    /// </summary>
    private SchemaRegistrationState GetSchemaRegistrationState(RegistryKey root, string schemaKeyPath, string schema)
    {
        try
        {
            using RegistryKey? schemaKey = root.OpenSubKey(schemaKeyPath);
            if (schemaKey is null)
            {
                return SchemaRegistrationState.Missing;
            }

            return IsSchemaKeyValid(schemaKey, schema)
                ? SchemaRegistrationState.Valid
                : SchemaRegistrationState.Invalid;
        }
        catch (Exception e)
        {
            m_logger.LogError(e, $"Failed to check '{schema}:' schema registration in '{root.Name}\\{schemaKeyPath}'");
            return SchemaRegistrationState.Invalid;
        }
    }

	private bool TryRegisterSchemaGlobal(string schema)
	{
		try
		{
			using RegistryKey? classesKey = Registry.LocalMachine.OpenSubKey(@"Software\Classes", true);
			if (classesKey is null)
			{
				m_logger.LogError(@"Failed to open HKLM\Software\Classes");
				return false;
			}

			using RegistryKey? schemaKey = classesKey.CreateSubKey(schema, true);
			if (schemaKey is null)
			{
				m_logger.LogError($@"Failed to create HKLM\Software\Classes\{schema}");
				return false;
			}

			return RegisterSchemaInKey(schemaKey, schema);
		}
		catch (System.Security.SecurityException e)
		{
			m_logger.LogDebug(e, "Registry access is not allowed for '{0}:' schema globally", schema);
			return false;
		}
		catch (UnauthorizedAccessException e)
		{
			m_logger.LogDebug(e, "No permissions to register '{0}:' schema globally", schema);
			return false;
		}
		catch (Exception e)
		{
			m_logger.LogError(e, "Failed to register '{0}:' schema globally", schema);
			return false;
		}
	}

	private bool TryRegisterSchemaForCurrentUser(string schema)
	{
		try
		{
			using RegistryKey? schemaKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{schema}", true);
			if (schemaKey is null)
			{
				m_logger.LogError($@"Failed to create HKCU\Software\Classes\{schema}");
				return false;
			}

			return RegisterSchemaInKey(schemaKey, schema);
		}
		catch (Exception e)
		{
			m_logger.LogError(e, "Failed to register '{0}:' schema for current user", schema);
			return false;
		}
	}

	/// <summary>
	/// Writes the values that IsSchemaKeyValid expects and then runs that check, so true means the
	/// values read back match. For "tel" and an app path of C:\App\x.exe, the default value becomes
	/// "URL:tel Protocol", DefaultIcon becomes "C:\App\x.exe,0" and the open command becomes
	/// "\"C:\App\x.exe\" \"%1\"".
	/// </summary>
	private bool RegisterSchemaInKey(RegistryKey schemaKey, string schema)
	{
		try
		{
			string appPath = DirectoryHelper.AppPath;

			schemaKey.SetValue(null, $@"URL:{schema} Protocol", RegistryValueKind.String);
			// The "URL Protocol" value marks the key as a URL scheme; the check requires it to be
			// exactly empty.
			schemaKey.SetValue(SCHEMA_PROTOCOL_KEY, string.Empty, RegistryValueKind.String);

			using RegistryKey? iconKey = schemaKey.CreateSubKey("DefaultIcon", true);
			if (iconKey is null)
			{
				m_logger.LogError("Failed to create DefaultIcon key for '{0}:' schema", schema);
				return false;
			}
			iconKey.SetValue(null, $"{appPath},0", RegistryValueKind.String);

			using RegistryKey? commandKey = schemaKey.CreateSubKey(@"shell\open\command", true);
			if (commandKey is null)
			{
				m_logger.LogError("Failed to create shell\\open\\command key for '{0}:' schema", schema);
				return false;
			}
			// The shell replaces %1 with the opened link; the quotes keep a path or a link that
			// contains spaces as one argument.
			commandKey.SetValue(null, $"\"{appPath}\" \"%1\"", RegistryValueKind.String);

			return IsSchemaKeyValid(schemaKey, schema);
		}
		catch (Exception e)
		{
			m_logger.LogError(e, "Failed to write '{0}:' schema values", schema);
			return false;
		}
	}

	/// <summary>
	/// Every comparison is an exact string match, so a changed app path, a missing value or a
	/// non-string value makes the key invalid.
	/// </summary>
	private bool IsSchemaKeyValid(RegistryKey schemaKey, string schema)
	{
		string appPath = DirectoryHelper.AppPath;
		string expectedSchemaDescription = $"URL:{schema} Protocol";
		string expectedDefaultIcon = $"{appPath},0";
		string expectedOpenCommand = $"\"{appPath}\" \"%1\"";

		if (schemaKey.GetValue(null) as string != expectedSchemaDescription)
		{
			return false;
		}

		if (schemaKey.GetValue(SCHEMA_PROTOCOL_KEY) as string != string.Empty)
		{
			return false;
		}

		using (RegistryKey? iconKey = schemaKey.OpenSubKey("DefaultIcon"))
		{
			// A missing DefaultIcon subkey gives null through ?. and so fails the comparison.
			if (iconKey?.GetValue(null) as string != expectedDefaultIcon)
			{
				return false;
			}
		}

		using (RegistryKey? commandKey = schemaKey.OpenSubKey(@"shell\open\command"))
		{
			if (commandKey?.GetValue(null) as string != expectedOpenCommand)
			{
				return false;
			}
		}

		return true;
	}
}

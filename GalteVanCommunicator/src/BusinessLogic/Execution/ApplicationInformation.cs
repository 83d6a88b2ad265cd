using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Maui.ApplicationModel;

namespace GalteVan.Communicator.BusinessLogic.Execution;

public class ApplicationInformation : IApplicationInformation
{
	/// <summary>
	/// Marker in the informational version after which a yyyyMMddHHmmss timestamp is expected.
	/// </summary>
	private const String BUILD_PREFIX = "+build";

	public String Name { get; private set; }

	public String Version { get; private set; }

	public Int32 Build { get; private set; }

	public DateTime BuildDate { get; private set; }

	public String CopyrightDateString { get; private set; }

	public String? DeviceName { get; private set; }

	public String? OsBuild { get; private set; }

	public void Initialize()
	{
		try
		{
			IAppInfo current = Microsoft.Maui.ApplicationModel.AppInfo.Current;
			Int32 build = 0;
			// Version.Build is used when positive; otherwise BuildString is parsed, and a
			// non-numeric or negative string leaves build at 0.
			if (current.Version.Build > 0)
			{
				build = current.Version.Build;
			}
			else if (!String.IsNullOrWhiteSpace(current.BuildString))
			{
				if (!Int32.TryParse(current.BuildString, out build) || build < 0)
				{
					build = 0;
				}
			}
			Name = current.Name;
			// Only major and minor are kept here; the build number is exposed separately through
			// Build.
			Version = $"{current.Version.Major}.{current.Version.Minor}";
			Build = build;
		}
		catch
		{
			Name = "GalteVan 4 Communicator";
			Version = "4.0";
			Build = 0;
		}
		DeviceName = Microsoft.Maui.Devices.DeviceInfo.Name;
		OsBuild = Microsoft.Maui.Devices.DeviceInfo.VersionString;
		var assembly = Assembly.GetExecutingAssembly();
		BuildDate = GetBuildDate(assembly);
		CopyrightDateString = GetCopyrightDateString(assembly);
	}

	private DateTime GetBuildDate(Assembly assembly)
	{
		String version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
		if (!String.IsNullOrWhiteSpace(version))
		{
			Int32 dateStartIndex = version.IndexOf(BUILD_PREFIX);
			if (dateStartIndex > 0)
			{
				version = version.Substring(dateStartIndex + BUILD_PREFIX.Length);
				if (DateTime.TryParseExact(version, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime))
				{
					return dateTime;
				}
			}
		}
		// Without a parseable timestamp, the date is the creation time of an .exe named after the
		// app domain in the base directory, or the current time when the directory or file is
		// missing or reading it throws.
		try
		{
			String baseDirectory = AppContext.BaseDirectory;
			if (String.IsNullOrWhiteSpace(baseDirectory))
			{
				return DateTime.Now;
			}
			String executablePath = Path.Combine(baseDirectory, AppDomain.CurrentDomain.FriendlyName + ".exe");
			if (!File.Exists(executablePath))
			{
				return DateTime.Now;
			}
			var fileInfo = new FileInfo(executablePath);
			return fileInfo.CreationTime;
		}
		catch
		{
			return DateTime.Now;
		}
	}

	private String GetCopyrightDateString(Assembly assembly)
	{
		String result = null;
		String pattern = "\\b(\\d{4}-\\d{4})\\b";
		try
		{
			if (assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright is { Length: >0 } copyright)
			{
				Match match = Regex.Match(copyright, pattern);
				if (match.Success)
				{
					result = match.Groups[1].Value;
				}
			}
		}
		catch
		{
		}
		if (String.IsNullOrEmpty(result))
		{
			// Without a match the range starts at 2000 and ends at the current year, but never
			// earlier than 2024.
			result = "2000-" + Math.Max(2024, DateTime.Now.Year);
		}
		return result;
	}
}

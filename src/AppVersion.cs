using System.Reflection;

namespace FirstInfoView;

/// <summary>
/// The version of this build, read from the assembly (set in the project file).
/// </summary>
internal static class AppVersion
{
	public static string Version => typeof(AppVersion).Assembly.GetName().Version.ToString(3);

	public static string FullVersion =>
		typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Version;
}

using System.Diagnostics;
using System.Text;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>A font file on the host together with the family name libass may match.</summary>
public sealed record SystemFont(string Family, string FilePath);

/// <summary>
/// Enumerates the fonts installed on the host. libass and FFmpeg resolve a subtitle's family name through the platform's
/// own font databases (registry, fontconfig, CoreText) — the same answer the presenter sees at design time — so keeping the
/// name from the list is enough to reproduce the glyphs at playback. The registry is read on Windows and <c>fc-list</c> on
/// Linux, then a directory scan is made when neither answered.
/// </summary>
public sealed class SystemFontCatalog
{
	private static readonly string[] Extensions = [".ttf", ".otf", ".ttc"];
	private static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(10);
	private readonly Lazy<IReadOnlyList<SystemFont>> _fonts;

	/// <summary>
	/// The host is scanned once, on first use. Lazy's default mode also makes that first scan
	/// thread-safe.
	/// </summary>
	public SystemFontCatalog() => _fonts = new(Scan);

	public IReadOnlyList<SystemFont> List() => _fonts.Value;

	/// <summary>The file behind a family name, ignoring case. Null when the family is unknown to this host.</summary>
	public string? Resolve(string? family)
	{
		if (string.IsNullOrWhiteSpace(family)) return null;
		foreach (var font in _fonts.Value)
			if (string.Equals(font.Family, family.Trim(), StringComparison.OrdinalIgnoreCase))
				return font.FilePath;
		return null;
	}

	private static IReadOnlyList<SystemFont> Scan()
	{
		var found = new Dictionary<string, SystemFont>(StringComparer.OrdinalIgnoreCase);
		try
		{
			if (OperatingSystem.IsWindows()) ScanWindowsRegistry(found);
			else if (OperatingSystem.IsLinux()) ScanFontconfig(found);
		}
		catch (Exception ex) when (ex is not OperationCanceledException) { }
		if (found.Count == 0) ScanDirectories(found);
		// The list is sorted in the current culture for display. Lookups stay ordinal.
		var ordered = found.Values.OrderBy(static font => font.Family, StringComparer.CurrentCultureIgnoreCase);
		return [.. ordered];
	}

	private static void ScanWindowsRegistry(Dictionary<string, SystemFont> found)
	{
		if (!OperatingSystem.IsWindows()) return;
		var windowsFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
		// Machine entries are read before user entries. Because TryAdd keeps the first entry, the
		// machine file wins when a family appears in both.
		foreach (var (root, baseDirectory) in new (
			Microsoft.Win32.RegistryKey Root, string BaseDirectory)[]{(Microsoft.Win32.Registry.LocalMachine, windowsFonts), (Microsoft.Win32.Registry.CurrentUser, windowsFonts)})
		{
			using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
			if (key is null) continue;
			foreach (var name in key.GetValueNames())
			{
				if (key.GetValue(name) is not string value || value.Length == 0) continue;
				// Relative registry values are resolved against the Windows Fonts folder.
				var file = Path.IsPathRooted(value) ? value : Path.Combine(baseDirectory, value);
				// Only TrueType and OpenType files, including collections, are kept.
				if (!Array.Exists(Extensions, extension => extension.Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase))) continue;
				if (!File.Exists(file)) continue;
				var family = CleanFamily(name);
				if (family.Length > 0) found.TryAdd(family, new(family, file));
			}
		}
	}

	/// <summary>"Arial (TrueType)" and "Century Gothic &amp; Comic Sans" both have a display part that is not the family name.</summary>
	internal static string CleanFamily(string registryName)
	{
		var family = registryName;
		var parenthesis = family.IndexOf('(');
		// A bracket or ampersand at position 0 is not cut, so the name never becomes empty that
		// way.
		if (parenthesis > 0) family = family[..parenthesis];
		var ampersand = family.IndexOf('&');
		if (ampersand > 0) family = family[..ampersand];
		return family.Trim();
	}

	private static void ScanFontconfig(Dictionary<string, SystemFont> found)
	{
		// fc-list prints one line per face: the first family name, a tab, then the file path. A
		// line whose fields contain another tab is skipped below.
		var output = RunProcess("fc-list", ["--format", "%{family[0]}\\t%{file}\\n"]);
		if (output is null) return;
		foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			var fields = line.Split('\t');
			if (fields.Length != 2) continue;
			var family = fields[0].Trim();
			var file = fields[1].Trim();
			if (family.Length == 0 || !File.Exists(file)) continue;
			// Several faces share a family, so only the first file listed is kept.
			found.TryAdd(family, new(family, file));
		}
	}

	private static void ScanDirectories(Dictionary<string, SystemFont> found)
	{
		// Only used when neither the registry nor fontconfig yielded a font; the file name stands in for the family.
		string[] roots = [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"), "/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts"];
		foreach (var root in roots)
		{
			if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
			try
			{
				foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
				{
					if (!Array.Exists(Extensions, extension => extension.Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase))) continue;
					// Here the file name stands in as the family, so Resolve matches file names.
					var family = Path.GetFileNameWithoutExtension(file);
					found.TryAdd(family, new(family, file));
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}

	private static string? RunProcess(string fileName, string[] arguments)
	{
		try
		{
			var startInfo = new ProcessStartInfo
			{
				FileName = fileName,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
			};
			foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
			using var process = Process.Start(startInfo);
			if (process is null) return null;
			process.BeginErrorReadLine();
			// Output is read to the end before waiting, so a full pipe cannot stall the child.
			var output = process.StandardOutput.ReadToEnd();
			if (!process.WaitForExit((int)ProcessTimeout.TotalMilliseconds))
			{
				try { process.Kill(entireProcessTree: true); } catch { }
				return null;
			}
			// A non-zero exit counts as no answer, so Scan may fall back to the directory scan.
			return process.ExitCode == 0 ? output : null;
		}
		catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
	}
}

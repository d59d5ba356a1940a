namespace Clap.Core;

using System.Text;
using System.Text.Json.Nodes;

/// <summary>Installation for Chrome's native-messaging protocol.</summary>
public static class HostManifest {
	/// <summary>Native-messaging host name used by the registry entries and the host manifest.</summary>
	public const string Name = "net.quavitix.clap";

	/// <summary>Allowed caller extension identities.</summary>
	public static readonly string[] ExtensionIds =
	[
		"EXTENSION_ID_PLACEHOLDER_1",
		"EXTENSION_ID_PLACEHOLDER_2"
	];

	/// <summary>Browser roots that support native-messaging host manifests.</summary>
	public static readonly string[] Browsers =
	[
		Path.Combine("Google", "Chrome"),
		Path.Combine("Google", "Chrome Beta"),
		Path.Combine("Google", "Chrome Dev"),
		Path.Combine("Google", "Chrome SxS")
	];

	/// <summary>Browser registry keys that hold manifest-path values per host name.</summary>
	public static readonly string[] RegistryKeys =
	[
		@"Software\Google\Chrome\NativeMessagingHosts",
		@"Software\Microsoft\Edge\NativeMessagingHosts",
		@"Software\Chromium\NativeMessagingHosts"
	];

	/// <summary>Pre-rename host names swept on every install and uninstall.</summary>
	public static readonly string[] EarlierNames = [ "dev.vellalia.snappy" ];

	/// <summary>JSON manifest for the host executable at this resolved path.</summary>
	public static byte[] Contents(string executable) {
		var manifest = new JsonObject {
			[ "name" ] = Name,
			[ "description" ] = "Clap scrolling capture",
			[ "path" ] = executable,
			[ "type" ] = "stdio",
			[ "allowed_origins" ] = new JsonArray(
				ExtensionIds.Select(id => (JsonNode) $"chrome-extension://{id}/").ToArray())
		};
		// Sorted keys give byte-identical output for the same input, which lets UpToDate compare
		// bytes instead of parsing JSON.
		return Encoding.UTF8.GetBytes(SwiftJson.Write(manifest,
			SwiftJsonFormatting.SortedKeys | SwiftJsonFormatting.PrettyPrinted |
			SwiftJsonFormatting.WithoutEscapingSlashes));
	}

	/// <summary>
	/// The name defaults to the current host name, and the earlier names reuse it to find their old
	/// manifests.
	/// </summary>
	public static string ManifestPath(string clapFolder, string name = Name) => Path.Combine(clapFolder, name + ".json");

	/// <summary>True if the extension appears to be installed in any detectable Chrome profile.</summary>
	public static bool ExtensionInstalled(string localAppData) {
		foreach ( var browser in Browsers ) {
			var userData = Path.Combine(localAppData, browser, "User Data");
			string[] profiles;
			try {
				// A browser that isn't installed has no User Data folder, and the exception skips
				// it rather than failing the whole check.
				profiles = Directory.GetDirectories(userData).Select(Path.GetFileName).OfType<string>().ToArray();
			} catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException ) {
				continue;
			}

			// Only "Default" and "Profile N" folders are profiles; other folders under User Data
			// hold browser-wide state, not extensions.
			foreach ( var profile in profiles.Where(p => p == "Default" || p.StartsWith("Profile ", StringComparison.Ordinal)) ) {
				var extensions = Path.Combine(userData, profile, "Extensions");
				if ( ExtensionIds.Any(id => Path.Exists(Path.Combine(extensions, id))) ) {
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Writes the current name's manifest in the Clap data folder and points every browser's registry key at it. Sweeps the
	/// previous name everywhere — disk and registry, wherever registered — and rewrites a current manifest naming another path.
	/// </summary>
	/// <returns>Manifest paths newly written this pass, for the caller to mirror beside the package.</returns>
	public static List<string> Install(string executable, string clapFolder, INativeHostRegistry registry) {
		var data = Contents(executable);
		var wrote = new List<string>();

		foreach ( var earlier in EarlierNames ) {
			// Sweep the previous name everywhere and unconditionally, registered or not: a manifest on
			// disk with no registry entry must not be left behind.
			TryDelete(ManifestPath(clapFolder, earlier));
			foreach ( var key in RegistryKeys ) {
				if ( registry.Get(key, earlier) != null ) {
					registry.Remove(key, earlier);
				}
			}
		}

		var file = ManifestPath(clapFolder);
		// Skipping an identical file keeps the manifest untouched on repeat installs, and a file
		// that can't be read counts as stale and is rewritten.
		if ( !UpToDate(file, data) ) {
			// Write-then-move: a direct write truncates first and races readers mid-write.
			var temp = Path.Combine(clapFolder, $".{Name}.{Guid.NewGuid():N}.tmp");
			try {
				Directory.CreateDirectory(clapFolder);
				File.WriteAllBytes(temp, data);
				// The overwrite flag lets the move replace an existing manifest in one step, so
				// readers see either the old file or the new one.
				File.Move(temp, file, true);
				wrote.Add(file);
			} catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException ) {
				// The temporary file is dot-prefixed with a fresh GUID, so a leftover can't
				// collide with a later attempt or with the real manifest name.
				TryDelete(temp);
				// Leave registry entries untouched rather than pointing at a manifest we failed to write.
				return wrote;
			}
		}

		foreach ( var key in RegistryKeys ) {
			// Compared case-insensitively because Windows paths are case-insensitive, so a value
			// differing only in case is not rewritten.
			if ( !string.Equals(registry.Get(key, Name), file, StringComparison.OrdinalIgnoreCase) ) {
				registry.Set(key, Name, file);
			}
		}

		return wrote;
	}

	public static void Uninstall(string clapFolder, INativeHostRegistry registry) {
		// Registry entries are removed before their manifest, so no key is left pointing at a
		// deleted file if deletion stops partway.
		foreach ( var name in EarlierNames.Append(Name) ) {
			foreach ( var key in RegistryKeys ) {
				if ( registry.Get(key, name) != null ) {
					registry.Remove(key, name);
				}
			}

			TryDelete(ManifestPath(clapFolder, name));
		}
	}

	static bool UpToDate(string file, byte[] data) {
		try {
			return File.Exists(file) && File.ReadAllBytes(file).AsSpan().SequenceEqual(data);
		} catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException ) {
			return false;
		}
	}

	static void TryDelete(string path) {
		try {
			// Deleting a missing file does nothing, so sweeps can run on every install.
			File.Delete(path);
		} catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException ) {
		}
	}
}

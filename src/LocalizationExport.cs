/*
 * Builds an in-memory map from asset names to UTF-8 bytes holding localization data for a fixed
 * table of locales. BuildResources first stores the locale table as JSON. For each locale it then
 * stores a JSON dictionary made of two generated entries plus every string property of
 * Localization, read for that culture and passed through NormalizeValue. It also reads a
 * per-locale text file under the content root, or a shared default file if that one is absent, and
 * wraps it with BuildCoreFile. The default file is checked before any locale is processed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Host.Web.Texts;

public static class LocalizationExport {
	/// <summary>
	/// Swaps every occurrence of one table string for another; a null value, which
	/// ResourceManager.GetString returns when no resource is found, would throw here.
	/// </summary>
	private static string NormalizeValue(string value) {
		return value.Replace(StringTable.Get(35255), StringTable.Get(35256));
	}

	/// <summary>
	/// Generates localized resource files.
	/// </summary>
	/// <param name="env">IWebHostEnvironment</param>
	/// <param name="device">DeviceInfo</param>
	/// <param name="fileSystem">IFileSystem</param>
	/// <returns>Resource assets in uncompressed format.</returns>
	public static Dictionary<string, byte[]> BuildResources(IWebHostEnvironment env, DeviceInfo device, IFileSystem fileSystem) {
		// Each key is passed to new CultureInfo in the loop, so it must be a culture name that
		// CultureInfo accepts. A repeated key throws ArgumentException while the dictionary is
		// built.
		Dictionary<string, string> locales = new Dictionary<string, string> {
			{ StringTable.Get(35203), StringTable.Get(35209) },
			{ StringTable.Get(35220), StringTable.Get(35226) },
			{ StringTable.Get(35305), StringTable.Get(35306) },
			{ StringTable.Get(35316), StringTable.Get(35322) },
			{ StringTable.Get(35271), StringTable.Get(35277) },
			{ StringTable.Get(35287), StringTable.Get(35293) },
			{ StringTable.Get(34853), StringTable.Get(34859) },
			{ StringTable.Get(34867), StringTable.Get(34868) },
			{ StringTable.Get(34877), StringTable.Get(34819) },
			{ StringTable.Get(34826), StringTable.Get(34832) },
			{ StringTable.Get(34842), StringTable.Get(34912) },
			{ StringTable.Get(34922), StringTable.Get(34928) },
			{ StringTable.Get(34937), StringTable.Get(34943) },
			{ StringTable.Get(34888), StringTable.Get(34894) },
			{ StringTable.Get(34911), StringTable.Get(34981) },
			{ StringTable.Get(34995), StringTable.Get(35001) },
			{ StringTable.Get(34944), StringTable.Get(34950) }
		};
		// Each locale adds three keys built from its name, so the 17 locales give 1 + 17 × 3 = 52
		// entries; Add throws if two keys ever collide.
		Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
		// Add the list of supported locales.
		result.Add(
			StringTable.Get(34961),
			Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(locales))
		);
		// Read a list of all localized strings.
		var properties = typeof(Localization).GetProperties().Where(p => p.PropertyType == typeof(string)).ToArray();
		// The default file is checked up front, so a missing file fails before any locale output
		// is produced.
		var baseDir = fileSystem.CombinePath(env.ContentRootPath, StringTable.Get(35047));
		var defaultFile = fileSystem.CombinePath(baseDir, StringTable.Get(35055));
		if (!fileSystem.FileExists(defaultFile)) {
			throw new FileNotFoundException(
				StringTable.Get(35009),
				defaultFile
			);
		}
		// Create localized json resource files.
		foreach (var locale in locales) {
			var localeName = locale.Key;
			var culture = new CultureInfo(localeName);
			// Create resource file template.
			Dictionary<string, string> resources = new Dictionary<string, string>();
			// The two fixed keys are added before the property names, so a Localization property
			// with the same name makes the Add call in the inner loop throw.
			resources.Add(
				StringTable.Get(35039),
				$"{device.BasePath}{StringTable.Get(36646)}{culture.Name}{StringTable.Get(36654)}{EnvironmentInfo.AppName}{StringTable.Get(36664)}{EnvironmentInfo.AppVersion}{StringTable.Get(36618)}"
			);
			resources.Add(
				StringTable.Get(36722),
				StringTable.Get(36732) + localeName + StringTable.Get(36689)
			);
			// Copy localized strings to hash table.
			foreach (var property in properties) {
				resources.Add(property.Name, NormalizeValue(Localization.ResourceManager.GetString(property.Name, culture)));
			}
			// Save localized resource file.
			result.Add(
				StringTable.Get(36695) + localeName + StringTable.Get(36773),
				Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resources))
			);
			// Generate localized core file.
			var coreFile = fileSystem.CombinePath(
				baseDir,
				StringTable.Get(36779) + localeName + StringTable.Get(36786)
			);
			// A locale without its own file reuses the default content, so every locale still gets
			// a core asset.
			if (!fileSystem.FileExists(coreFile)) {
				// File doesn't exist. Fall back to the default file.
				coreFile = defaultFile;
			}
			var content = fileSystem.ReadTextFile(coreFile);
			result.Add(
				StringTable.Get(36793) + localeName + StringTable.Get(36689),
				Encoding.UTF8.GetBytes(BuildCoreFile(content))
			);
		}
		// Nothing is written to disk; the caller gets the raw bytes keyed by asset name.
		return result;
	}

	private static string BuildCoreFile(string content) {
		// Order matters: the first two replacements produce the 36741 string, and the last step
		// then turns every 36741 occurrence, including those, into the 36745 string.
		content = content.Replace(StringTable.Get(36736), StringTable.Get(36741)).Replace(StringTable.Get(36743), StringTable.Get(36741)).Replace(StringTable.Get(36741), StringTable.Get(36745));
		StringBuilder builder = new StringBuilder();
		builder.AppendLine(StringTable.Get(36750));
		builder.AppendLine(StringTable.Get(36766));
		builder.AppendLine(StringTable.Get(36839));
		builder.AppendLine(StringTable.Get(36844));
		builder.AppendLine(StringTable.Get(36807));
		builder.AppendLine($"{StringTable.Get(36494)}{EnvironmentInfo.AppName}{StringTable.Get(36502)}{EnvironmentInfo.AppVersion}{StringTable.Get(36504)}");
		builder.AppendLine(StringTable.Get(36579));
		builder.AppendLine(StringTable.Get(36587));
		builder.AppendLine($"{StringTable.Get(36592)}{EnvironmentInfo.AppName}{StringTable.Get(36137)}{EnvironmentInfo.AppVersion}{StringTable.Get(36197)}{EnvironmentInfo.AppBuild}{StringTable.Get(36166)}");
		builder.AppendLine(StringTable.Get(36252));
		// Append adds no line break, so the first footer line joins the last content line unless
		// the content ends with a newline.
		builder.Append(content);
		builder.AppendLine(StringTable.Get(36311));
		builder.AppendLine(StringTable.Get(36314));
		builder.AppendLine(StringTable.Get(35874));
		return builder.ToString();
	}

}

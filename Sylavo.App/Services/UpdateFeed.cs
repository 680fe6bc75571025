/*
 * Locates the update server and reads its release manifests. UpdateFeed.Load reads app-update.yml
 * through SimpleYaml's flat top-level keys and turns the provider settings into a base URL and
 * channel. ChannelUrl and FileUrl then name the manifest and the installer to fetch.
 * UpdateManifest.Parse walks a channel manifest line by line, tracks whether it is inside the
 * files list or a release-notes block, and keeps only the first file entry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Sylavo.App.Services;

/// <summary>
/// Where the build checks for updates, as written by electron-builder into
/// <c>app-update.yml</c>. It also accepts the <c>s3</c> provider, since every
/// electron-builder output shares the same manifest file names.
/// </summary>
public sealed class UpdateFeed
{
	public required string BaseUrl { get; init; } // https://host/path - no trailing slash

	public required string Channel { get; init; } // "latest" normally, "beta" for pre-releases

	public string ChannelUrl => BaseUrl.TrimEnd('/') + "/" + Channel + ".yml";

	public string FileUrl(string fileName) => BaseUrl.TrimEnd('/') + "/" + fileName;

	/// <summary>
	/// Returns null instead of throwing when the file is missing, can't be read or has no usable
	/// URL.
	/// </summary>
	public static UpdateFeed? Load(string directory)
	{
		try
		{
			var path = Path.Combine(directory, "app-update.yml");
			if (!File.Exists(path)) return null;
			return FromYaml(File.ReadAllText(path));
		}
		catch { return null; }
	}

	public static UpdateFeed? FromYaml(string yaml)
	{
		var map = SimpleYaml.Flat(yaml);
		string? Get(string key) => map.TryGetValue(key, out var value) ? value : null;

		var channel = Get("channel") ?? "latest";
		// A missing provider counts as generic, and any provider other than s3 also takes the url
		// key.
		var baseUrl = (Get("provider") ?? "generic").ToLowerInvariant() switch
		{
			"generic" => Get("url"),
			"s3" => S3Base(Get),
			_ => Get("url"),
		};
		return string.IsNullOrWhiteSpace(baseUrl) ? null : new UpdateFeed { BaseUrl = baseUrl, Channel = channel };
	}

	static string? S3Base(Func<string, string?> get)
	{
		var bucket = get("bucket");
		if (string.IsNullOrWhiteSpace(bucket)) return null;
		var path = get("path")?.Trim('/') ?? "";
		var endpoint = get("endpoint");
		var region = get("region");
		var host = !string.IsNullOrWhiteSpace(endpoint) ? endpoint!.TrimEnd('/') + "/" + bucket
			: !string.IsNullOrWhiteSpace(region) ? $"https://{bucket}.s3.{region}.amazonaws.com"
			: $"https://{bucket}.s3.amazonaws.com";
		return path.Length > 0 ? host + "/" + path : host;
	}
}

/// <summary>One electron-builder channel manifest (<c>latest.yml</c> / <c>beta.yml</c>).</summary>
public sealed class UpdateManifest
{
	public required string Version { get; init; }

	public required string FileName { get; init; } // installer's exact name

	public string? Sha512 { get; init; } // base64 sha512

	public long ExpectedSize { get; init; }

	public string? ReleaseDate { get; init; }

	public string? ReleaseName { get; init; }

	public IReadOnlyList<string> ReleaseNotes { get; init; } = Array.Empty<string>();

	public static UpdateManifest Parse(string yaml)
	{
		var lines = yaml.Replace("\r\n", "\n").Split('\n');

		string? version = null;
		string? path = null;
		string? sha = null;
		string? fileUrl = null;
		string? fileSha = null;
		string? releaseDate = null;
		string? releaseName = null;
		var notesLines = new List<string>();
		var size = 0L;

		void Apply(string key, string value)
		{
			switch (key)
			{
				// Only the first url and sha512 in the file entry are kept, while size takes the
				// last value that parses.
				case "url" when fileUrl == null: fileUrl = Unquote(value); break;
				case "sha512" when fileSha == null: fileSha = Unquote(value); break;
				case "size": size = long.TryParse(Unquote(value), out var parsed) ? parsed : size; break;
			}
		}

		var inFiles = false;
		var inNotes = false;
		var firstFile = false;

		foreach (var raw in lines)
		{
			var line = raw.TrimEnd();
			if (line.Length == 0) continue;

			var indent = line.Length - line.TrimStart().Length;
			var trimmed = line.Trim();

			// Inside a block scalar every deeper-indented line is prose, not YAML:
			// left as-is it can read "files:", flip inFiles back on and steal the
			// installer entry from the real one.
			if (inNotes)
			{
				// Blank lines were skipped above, so they neither end the notes nor appear in
				// them; list dashes are stripped from each note line.
				if (indent >= 2)
				{
					var body = trimmed.TrimStart('-', ' ').Trim();
					if (body.Length > 0) notesLines.Add(body);
					continue;
				}
				// A line with less indent ends the notes and is then read as ordinary YAML.
				inNotes = false;
			}

			if (indent == 0)
			{
				// New top-level block; anything else ends the files section.
				inFiles = false;
				if (trimmed == "files:") { inFiles = true; continue; }

				var (topKey, topValue) = Split(trimmed);
				switch (topKey)
				{
					case "version": version = Unquote(topValue); break;
					case "path": path = Unquote(topValue); break;
					case "sha512": sha = Unquote(topValue); break;
					case "releaseDate": releaseDate = Unquote(topValue); break;
					case "releaseName": releaseName = Unquote(topValue); break;
					case "releaseNotes":
						// A block indicator or an empty value starts a multi-line notes section;
						// any other value is a one-line note.
						if (topValue is "|" or ">" or "|-" or ">-" or "") inNotes = true;
						else
						{
							var inline = Unquote(topValue);
							if (inline.Length > 0) notesLines.Add(inline);
						}
						break;
				}
				continue;
			}

			if (!inFiles) continue;

			// The first item's opening key sits on the dash line, e.g. "- url: app.exe", and its
			// later keys arrive through the branch below.
			if (trimmed.StartsWith("- "))
			{
				if (firstFile) { inFiles = false; continue; } // only files[0] matters
				firstFile = true;
				var (key, value) = Split(trimmed[2..].Trim());
				Apply(key, value);
			}
			else if (firstFile)
			{
				var (key, value) = Split(trimmed);
				Apply(key, value);
			}
		}

		// Top-level path and sha512 take priority over the first file entry. A manifest with
		// neither path nor url, or with no version, throws FormatException.
		var file = path ?? fileUrl ?? throw new FormatException("update manifest has no installer file");
		return new UpdateManifest
		{
			Version = version ?? throw new FormatException("update manifest has no version"),
			FileName = file,
			Sha512 = sha ?? fileSha,
			ExpectedSize = size,
			ReleaseDate = releaseDate,
			ReleaseName = releaseName,
			ReleaseNotes = notesLines,
		};
	}

	static (string Key, string Value) Split(string line)
	{
		var index = line.IndexOf(':');
		if (index < 0) return (line, "");
		return (line[..index].Trim(), line[(index + 1)..].Trim());
	}

	static string Unquote(string value)
	{
		value = value.Trim();
		if (value.Length >= 2
			&& ((value[0] == '\'' && value[^1] == '\'') || (value[0] == '"' && value[^1] == '"')))
			return value[1..^1];
		return value;
	}
}

/// <summary>
/// Just enough YAML to read the build's own manifests: flat top-level keys only; indented lines
/// and comments are skipped.
/// </summary>
internal static class SimpleYaml
{
	public static IReadOnlyDictionary<string, string> Flat(string yaml)
	{
		var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var raw in yaml.Replace("\r\n", "\n").Split('\n'))
		{
			var line = raw.TrimEnd();
			if (line.Length == 0) continue;
			var unindented = line.TrimStart();
			// Every indented line is skipped, so nested keys never reach the map.
			if (unindented.StartsWith('#') || line.Length != unindented.Length) continue; // comment or two-space item
			var index = line.IndexOf(':');
			if (index <= 0) continue;
			var key = line[..index].Trim();
			var value = line[(index + 1)..].Trim();
			if (value is ['\'', .., '\''] or ['"', .., '"']) value = value[1..^1];
			// Empty values are not stored, so "channel:" alone still falls back to latest. A
			// repeated key keeps its last value, and keys match case-insensitively.
			if (value.Length > 0) map[key] = value;
		}
		return map;
	}
}

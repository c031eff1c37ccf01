using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;

namespace YabbaDabbaDoo
{
	class LocalisedText
	{
		public static CustomLocalization Localization = LocalizationManager.Instance.GetLocalization();

		/// <summary>
		///     Every text the mod uses, in English - the fallback for anyone whose game language has
		///     no translation.
		/// </summary>
		private static readonly Dictionary<string, string> English = new Dictionary<string, string>
		{
			{ "piece_mm_flintstone_car", "YabbaDoo Car" },
			{ "piece_mm_flintstone_car_desc", "A stone-age car with stone rollers. Feet not included." },
			{ "ydd_drive", "Drive" },
			{ "ydd_ride", "Ride along" },
			{ "ydd_set_upright", "Set it back on its rollers" },
			{ "ydd_too_heavy", "You are carrying too much to drive" },
			{ "ydd_driving_controls", "W: go (Shift: faster)   S: brake / reverse   A/D: turn   Space: handbrake   H: horn   E: get out" },
			{ "ydd_chest", "Car Chest" },
			{ "ydd_move", "Move" },
			{ "ydd_move_help", "Aim where it should go and attack to put it down. Scroll to turn it. Block or {key} to leave it." },
			{ "ydd_moved", "Car moved" },
			{ "ydd_move_cancelled", "Car left where it was" },
			{ "piece_mm_flintstone_car_single", "YabbaDoo Single" },
			{ "piece_mm_flintstone_car_single_desc", "A stone-age car for one. Room for the driver and nobody else." },
			{ "piece_mm_flintstone_bike", "YabbaDoo Bike" },
			{ "piece_mm_flintstone_bike_desc", "A stone-age bike on two stone rollers. Mind the hills." },
			{ "ydd_ride_bike", "Ride" },
			{ "ydd_bike_controls", "W: go (Shift: faster)   S: brake / reverse   A/D: lean and turn   Space: lift the front   H: horn   E: get off" },
		};

		/// <summary>
		///     The English keys that the loaded English translation does not have.
		/// </summary>
		public static List<string> MissingEnglish()
		{
			List<string> missing = new List<string>();
			foreach (string key in English.Keys)
			{
				if (!Localization.Contains("English", key))
				{
					missing.Add(key);
				}
			}

			return missing;
		}

		/// <summary>
		///     Appends the given keys to <c>translationsFolder/English/YabbaDabbaDoo.json</c>.
		///     The file is text, so this splices new entries in by hand rather than parsing and
		///     rewriting it: what is already there is left exactly as it is. Only a new or empty
		///     file gets its braces written.
		/// </summary>
		public static bool WriteMissingEnglish(string translationsFolder, List<string> keys)
		{
			try
			{
				string englishFolder = Path.Combine(translationsFolder, "English");
				string path = Path.Combine(englishFolder, "YabbaDabbaDoo.json");
				Directory.CreateDirectory(englishFolder);

				string json = File.Exists(path) ? File.ReadAllText(path) : "";
				// Keeps the file's own line endings: CRLF if any line already uses it or the file
				// is new, otherwise LF.
				string newline = json.Contains("\r\n") || json.Length == 0 ? "\r\n" : "\n";

				StringBuilder added = new StringBuilder();
				foreach (string key in keys)
				{
					if (added.Length > 0)
					{
						added.Append(",").Append(newline);
					}
					// Each key must be in English, or the lookup throws and the whole write is
					// reported as failed.
					added.Append("  ").Append(Quote(key)).Append(": ").Append(Quote(English[key]));
				}

				// Taken before the blank check; only used when the file has content.
				int close = json.LastIndexOf('}');
				if (json.Trim().Length == 0)
				{
					json = "{" + newline + added + newline + "}" + newline;
				}
				else
				{
					if (close < 0)
					{
						// Non-blank text with no closing brace can't be spliced into, so the file
						// is left untouched and the caller is told it failed.
						return false;
					}

					// Everything before the last closing brace, with trailing whitespace dropped,
					// so the new entries follow the last existing one directly. If that text ends
					// with the opening brace the object was empty and takes no comma; otherwise a
					// comma separates old and new.
					string middle = json.Substring(0, close).TrimEnd();
					string separator = middle.EndsWith("{") ? newline : "," + newline;
					json = middle + separator + added + newline + json.Substring(close);
				}

				File.WriteAllText(path, json);
				return true;
			}
			catch (Exception ex)
			{
				Jotunn.Logger.LogWarning("[YabbaDabbaDoo] Could not update the English translation file: " + ex.Message);
				return false;
			}
		}

		private static string Quote(string value)
		{
			StringBuilder sb = new StringBuilder("\"");
			foreach (char c in value)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < 0x20)
						{
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						}
						else
						{
							sb.Append(c);
						}
						break;
				}
			}
			return sb.Append('"').ToString();
		}

		/// <summary>
		///     Adds every key of the English dictionary that the loaded English translation lacks,
		///     and returns how many were added.
		/// </summary>
		public static int AddMissingLocalisations()
		{
			int added = 0;
			foreach (KeyValuePair<string, string> entry in English)
			{
				if (!Localization.Contains("English", entry.Key))
				{
					Localization.AddTranslation("English", entry.Key, entry.Value);
					added++;
				}
			}

			return added;
		}

		/// <summary>
		///     Re-reads the translation files in place, so translators can iterate without
		///     restarting the game. <paramref name="loadFiles"/> is what actually reads them.
		///
		///     The previous keys are kept so they can be removed from the game's table before
		///     the new values are written.
		/// </summary>
		public static void Reload(Action loadFiles)
		{
			HashSet<string> previousKeys = new HashSet<string>();
			foreach (string language in Localization.GetLanguages())
			{
				var translations = Localization.GetTranslations(language);
				if (translations != null)
				{
					previousKeys.UnionWith(translations.Keys);
				}
			}

			// Previous keys are gathered before clearing, since afterwards the old key set can no
			// longer be read.
			Localization.ClearAll();
			try
			{
				loadFiles();
			}
			catch (Exception ex)
			{
				Jotunn.Logger.LogWarning("[YabbaDabbaDoo] Could not reload the translation files: " + ex.Message);
			}
			// Re-adds the built-in English texts even when the files failed to load, so the mod
			// never ends up without texts.
			AddMissingLocalisations();
			ApplyToGame(previousKeys);
		}

		/// <summary>
		///     Pushes the Localization fields into the game's own translation table, for English
		///     and the selected language, after removing the previous keys from it.
		/// </summary>
		private static void ApplyToGame(IEnumerable<string> previousKeys)
		{
			Localization localization = global::Localization.instance;
			// Before the game's localisation exists there is no table to update.
			if (localization == null)
			{
				return;
			}
			// Removing first means a key deleted from a file disappears from the game instead of
			// keeping its old value.
			foreach (string key in previousKeys)
			{
				localization.m_translations.Remove(key);
			}
			string selected = localization.GetSelectedLanguage();
			// English goes first so the selected language's values overwrite it wherever both have
			// a key.
			string[] languages = selected == "English" ? new[] { "English" } : new[] { "English", selected };
			foreach (string language in languages)
			{
				var translations = Localization.GetTranslations(language);
				if (translations == null)
				{
					continue;
				}
				foreach (KeyValuePair<string, string> entry in translations)
				{
					localization.AddWord(entry.Key, entry.Value);
				}
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;

namespace YabbaDabbaDoo
{
	/// <summary>
	///     Notices an edited translation file while the game is running, so the mod can re-read
	///     it and translators can iterate without a restart.
	/// </summary>
	class FileWatcher
	{
		private static readonly List<FileSystemWatcher> Watchers = new List<FileSystemWatcher>();

		/// <summary>
		///     Watches one file. <paramref name="includeSubdirectories"/> defaults off.
		/// </summary>
		public static void WatchFileChanges(string path, Action onChanged, bool includeSubdirectories = false)
		{
			FileSystemWatcher watcher = new FileSystemWatcher();
			string directory = Path.GetDirectoryName(path);
			string file = Path.GetFileName(path);
			watcher.Path = directory;
			watcher.Filter = file;
			watcher.IncludeSubdirectories = includeSubdirectories;
			// FileName catches creates, deletes and renames; LastWrite catches edits. A single
			// save can raise several events, so onChanged may run more than once per edit.
			watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
			watcher.Changed += (sender, args) => RaiseChanged(onChanged);
			watcher.Deleted += (sender, args) => RaiseChanged(onChanged);
			watcher.Created += (sender, args) => RaiseChanged(onChanged);
			watcher.Renamed += (sender, args) => RaiseChanged(onChanged);
			watcher.EnableRaisingEvents = true;
			// Holding the watcher here keeps it from being collected, which would stop its events.
			Watchers.Add(watcher);
		}

		/// <summary>
		///     Watches a translations folder and its subfolders for any file change; silently
		///     ignored if the folder doesn't exist. The watcher is kept alive in Watchers for the
		///     lifetime of the game.
		/// </summary>
		public static void WatchTranslationChanges(string path, Action onChanged)
		{
			if (!Directory.Exists(path))
			{
				return;
			}

			try
			{
				// The "*.*" name becomes the filter and the folder becomes the watched path, so
				// every file below it is watched.
				WatchFileChanges(Path.Combine(path, "*.*"), onChanged, includeSubdirectories: true);
			}
			catch (Exception ex)
			{
				Jotunn.Logger.LogError($"There was an issue watching Translation files: {ex.Message}");
			}
		}

		private static void RaiseChanged(Action onChanged) {
			try {
				// Runs on a thread-pool thread, not the game's main thread; an exception here is
				// logged rather than allowed to escape from the watcher's event.
				onChanged?.Invoke();
			}
			catch (Exception ex) {
				Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Failed to reload changed file: {ex.Message}");
			}
		}
	}
}

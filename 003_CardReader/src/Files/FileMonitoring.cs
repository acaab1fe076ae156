/*
 * Watches a directory for size or last-write changes to files matching a filter, and calls a
 * parameterless callback for each change that passes a one-second throttle per file name.
 * InitMonitoring must run first, because it creates the watcher and the timestamp dictionary.
 * StartMonitoring then hooks OnChanged and enables events, and StopMonitoring turns them off.
 * Before calling the callback, OnChanged stores the changed file's full path and name in the
 * public Info field for the callback to read.
 */
using System;
using System.Collections.Generic;
using System.IO;

using CardReader.Logging;

namespace CardReader.Files
{
	public class FileMonitoring
	{
		public struct FileMonitoringInfo
		{
			public string ChangedFileName;
			public string FullFileAndPathName;
		}
		bool _IsStarted = false;

		public delegate void MonitorCallBack();
		MonitorCallBack _MonitorCallback;

		public FileMonitoringInfo Info;

		Dictionary<string, DateTime> lastWriteEvent;
		FileSystemWatcher watcher;

		/// <summary>
		/// Returns true on the first event for a name. After that it returns false when the
		/// previous event was under one second ago: events at 10.0 s and 10.4 s give true, then
		/// false. The time is refreshed on every call, so events under a second apart keep being
		/// suppressed.
		/// </summary>
		bool IsMinimumInterval(string File)
		{
			DateTime writetime = DateTime.Now;

			if (!lastWriteEvent.TryGetValue(File, out writetime))
			{
				lastWriteEvent.Add(File, DateTime.Now);
				return true;
			}
			else
			{
				TimeSpan ts = DateTime.Now.Subtract(writetime);

				lastWriteEvent[File] = DateTime.Now;
				if (ts.TotalSeconds < 1) return false;

				return true;
			}
		}

		public void InitMonitoring(string Path, string Filter)
		{
			watcher = new FileSystemWatcher();
			if (Directory.Exists(Path))
			{
				watcher.Path = Path;
				watcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;

				watcher.Filter = Filter;
				lastWriteEvent = new Dictionary<string, DateTime>();
			}
			else
			{
				Logger_Reader.WriteMessage("InitFileWatcher", "Directory not found! " + Path);
			}
		}

		public void StartMonitoring(MonitorCallBack CallBack)
		{
			// A new FileSystemWatcher has an empty Path, and InitMonitoring leaves it so when the
			// directory is missing. Monitoring then never starts.
			if (watcher.Path != string.Empty)
			{
				_IsStarted = true;
				_MonitorCallback = CallBack;

				watcher.Changed += new FileSystemEventHandler(OnChanged);
				watcher.EnableRaisingEvents = _IsStarted;
			}
		}

		public void StopMonitoring()
		{
			_IsStarted = false;
			watcher.EnableRaisingEvents = _IsStarted;
		}

		private void OnChanged(object source, FileSystemEventArgs e)
		{
			if (!_IsStarted) return;

			// Info is cleared before the throttle check, so a suppressed event leaves both fields
			// null.
			Info = new FileMonitoringInfo();

			if (!IsMinimumInterval(Path.GetFileName(e.FullPath))) return;

			Info.FullFileAndPathName = e.FullPath;
			Info.ChangedFileName = Path.GetFileName(Info.FullFileAndPathName);
			if (_MonitorCallback != null) _MonitorCallback();
		}
	}
}

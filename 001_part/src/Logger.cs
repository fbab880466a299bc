using System;
using System.IO;

/// <summary>
/// The service's log: one line per call with its time, in fileName in the given folder (the
/// program's folder when empty). A file past maxKilobytes is started anew.
/// </summary>
internal sealed class Logger
{
	private string _path;
	private long _maxBytes;
	private bool _enabled;
	private object _lock = new object();

	public Logger(string fileName, string folder, int maxKilobytes, bool enabled)
	{
		_path = Path.Combine((folder == string.Empty) ? AppDomain.CurrentDomain.BaseDirectory : folder, fileName);
		_maxBytes = maxKilobytes * 1024L;
		_enabled = enabled;
	}

	public void Write(string text, string category)
	{
		if (!_enabled)
		{
			return;
		}
		lock (_lock)
		{
			bool append = !File.Exists(_path) || new FileInfo(_path).Length < _maxBytes;
			using (StreamWriter writer = new StreamWriter(_path, append))
			{
				writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + category + "\t" + text);
			}
		}
	}
}

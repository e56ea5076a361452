using System;
using System.IO;

namespace Cytera.Mesa.Util
{
	public static class TypeUtils
	{
		public static string GetTypeVersion(Type type)
		{
			return type.Assembly.GetName().Version.ToString();
		}
	}

	public static class Logger
	{
		/// <summary>
		/// Keeps at most maxLogs files matching the pattern, the new one included, deleting the
		/// oldest first (dated names sort by time), then sends Console output to the new file.
		/// </summary>
		public static void Init(string logFilePath, int maxLogs, string logFileNamePattern)
		{
			DirectoryInfo dir = new FileInfo(logFilePath).Directory;
			dir.Create();
			FileInfo[] logs = dir.GetFiles(logFileNamePattern);
			Array.Sort(logs, delegate(FileInfo a, FileInfo b) { return string.CompareOrdinal(a.Name, b.Name); });
			for (int i = 0; i <= logs.Length - maxLogs; i++)
			{
				logs[i].Delete();
			}

			StreamWriter writer = new StreamWriter(logFilePath, true);
			writer.AutoFlush = true;
			Console.SetOut(writer);
		}
	}
}

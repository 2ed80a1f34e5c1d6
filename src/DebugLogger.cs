/*
 * Formats log text and sends it either to a writer the caller supplies or to the Crestron error
 * log at notice, warning or error level. Each line is prefixed with the given source and method
 * names.
 */
using System;
using Crestron.SimplSharp;

namespace midaLio
{
	internal static class DebugLogger
	{
		private static string FormatMessage(string message, object[] args)
		{
			// With no arguments the message is passed through unformatted, so braces in it are not
			// treated as placeholders.
			if (args.Length != 0)
			{
				return string.Format(message, args);
			}
			return message;
		}

		/// <summary>
		/// The caller chooses the output through writer, so this path never touches ErrorLog.
		/// </summary>
		public static void WriteDebug(Action<string> writer, string source, string method, string message, params object[] args)
		{
			string text = FormatMessage(message, args);
			writer($"Zenvatix Debug:{source} - {method}: {text}");
		}

		/// <summary>
		/// Logs at notice level with the Debug prefix, and only when enabled is true; otherwise it
		/// does not even format the message.
		/// </summary>
		public static void LogDebugIfEnabled(bool enabled, string source, string method, string message, params object[] args)
		{
			if (enabled)
			{
				string text = FormatMessage(message, args);
				ErrorLog.Notice($"Zenvatix Debug:{source} - {method}: {text}");
			}
		}

		public static void LogError(string source, string method, string message, params object[] args)
		{
			string text = FormatMessage(message, args);
			ErrorLog.Error($"Zenvatix:{source} - {method}: {text}");
		}

		public static void LogWarning(string source, string method, string message, params object[] args)
		{
			string text = FormatMessage(message, args);
			ErrorLog.Warn($"Zenvatix:{source} - {method}: {text}");
		}

		public static void LogNotice(string source, string method, string message, params object[] args)
		{
			string text = FormatMessage(message, args);
			ErrorLog.Notice($"Zenvatix:{source} - {method}: {text}");
		}

		public static void LogDebug(string source, string method, string message, params object[] args)
		{
		}
	}
}

// Stand-in for the host program's API (Quest.VersionControl), written for this project: the
// host's helper class, holding only what the plug-in and the example host call. It is not the
// host's real library.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quest.VersionControl.Common
{
	public static class Util
	{
		/// <summary>The host's main window, or null while the host has set none.</summary>
		public static Form MainForm { get; set; }

		/// <summary>True when MainForm exists and the caller is not on its thread.</summary>
		public static bool InvokeRequired
		{
			get
			{
				Form form = MainForm;
				return form != null && form.InvokeRequired;
			}
		}

		/// <summary>Runs the method on MainForm's thread and returns its result.</summary>
		public static object Invoke(Delegate method, object[] args)
		{
			return MainForm.Invoke(method, args);
		}

		/// <summary>
		/// This host has no translations: returns the text, formatted only when arguments are given.
		/// </summary>
		public static string GetString(Type type, string text, params object[] args)
		{
			if (args == null || args.Length == 0)
			{
				return text;
			}
			return string.Format(text, args);
		}

		/// <summary>The host's output pane is standard output; the image is not shown.</summary>
		public static void SendOutput(Image image, string title, string message)
		{
			Console.Out.WriteLine("{0}: {1}", title, message);
		}

		/// <summary>Reports the error and its inner error, if any, on standard error.</summary>
		public static void HandleException(Exception ex)
		{
			Console.Error.WriteLine(ex.Message);
			if (ex.InnerException != null)
			{
				Console.Error.WriteLine(ex.InnerException.Message);
			}
		}

		/// <summary>This host keeps passwords as given, so there is nothing to decrypt.</summary>
		public static string Decrypt(string password)
		{
			return password;
		}
	}
}

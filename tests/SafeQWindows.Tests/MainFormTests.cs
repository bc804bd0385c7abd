/*
 * Checks MainForm's tray menu texts and that a file named lock beside the assembly stops
 * ServerThread before the pipe server starts, telling by the text written to Console.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SafeQWindows.Tests
{
	/// <summary>
	/// The tray host: its menu and the lock file
	/// </summary>
	public class MainFormTests
	{
		[Fact]
		public void TheMenuShowsTheEnglishTextsFromTraductions()
		{
			using (MainForm form = new MainForm())
			{
				ToolStripItemCollection items = form.mainIcon.ContextMenuStrip.Items;
				Assert.Equal("Show log file", items[2].Text);
				Assert.Equal("Quit", items[4].Text);
				form.DisableSystrayIcon();
			}
		}

		[Fact]
		public void ALockFileNextToTheExecutableKeepsTheServerFromStarting()
		{
			// The finally block deletes the lock file even when the form throws, so no later test
			// finds it.
			string lockFile = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "lock");
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			File.WriteAllText(lockFile, "");
			try
			{
				Console.SetOut(log);
				using (MainForm form = new MainForm())
				{
					// Called directly on the test thread with null, so the log checks run only
					// once it returns.
					form.ServerThread(null);
					form.DisableSystrayIcon();
				}
			}
			finally
			{
				// Restored before the asserts, so a failure leaves Console writing to its usual
				// output.
				Console.SetOut(console);
				File.Delete(lockFile);
			}
			Assert.Contains("Client start is prohibited by existing lock file", log.ToString());
			Assert.DoesNotContain("Starting pipe server...", log.ToString());
		}
	}
}

/*
 * Drives MainForm.MessageHandler with real request bytes built by SafeQUnicodeParser and parses
 * the reply bytes back, covering unknown names, malformed input, property reads, the login dialog
 * and message boxes. Requests that open a window run on a dedicated task while the test finds the
 * window among Application.OpenForms and works it through Invoke. The login tests share the
 * registry key that the property commands use, so remembered values are deleted before and after
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using SafeQUIClient.Parsers;
using Message = SafeQUIClient.Parsers.Message;
using SafeQWindows.Dialogs;
using Xunit;

namespace SafeQWindows.Tests
{
	/// <summary>
	/// The four requests, bytes in and bytes out through MainForm.MessageHandler
	/// </summary>
	public class MessageHandlerTests
	{
		private readonly SafeQUnicodeParser parser = new SafeQUnicodeParser();
		private readonly MainForm.MessageHandler handler = new MainForm.MessageHandler();

		private Message Handle(string name, Dictionary<string, string> parameters)
		{
			// The same parser writes the request and reads the reply, so a reply that is not a
			// well-formed message throws here.
			return parser.GetMessageFromBytes(handler.Handle(parser.GetBytesFromMessage(new Message(name, MessageType.Request, parameters))));
		}

		// Handles the request on a thread of its own, as the server thread does, while the test works the window.
		private Task<Message> Start(string name, Dictionary<string, string> parameters)
		{
			return Task.Factory.StartNew(() => Handle(name, parameters), TaskCreationOptions.LongRunning);
		}

		private static T WaitForForm<T>(string title) where T : Form
		{
			// Polls up to 100 times at 100 ms, about ten seconds, before giving up.
			for (int i = 0; i < 100; i++)
			{
				// ToArray copies OpenForms first, as other threads may open or close forms during
				// the search; Visible skips a form built but not yet shown.
				T form = Application.OpenForms.Cast<Form>().ToArray().OfType<T>().FirstOrDefault(f => f.Text == title && f.Visible);
				if (form != null) return form;
				Thread.Sleep(100);
			}
			throw new TimeoutException("No window " + title);
		}

		private static void Click(Form form, string name)
		{
			// Invoke runs the click on the form's own thread, which Windows Forms controls
			// require.
			form.Invoke(new Action(() => ((Button)form.Controls[name]).PerformClick()));
		}

		private static void ForgetRememberedLogin()
		{
			// DeleteValue with false ignores a missing value, so this works on a registry where
			// nothing was remembered.
			using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey(@"Software\PrintersF"))
			{
				regkey.DeleteValue("username", false);
				regkey.DeleteValue("password", false);
			}
		}

		[Fact]
		public void AnUnknownNameGetsAnErrorReply()
		{
			// Print has no handler; the test expects the lookup's KeyNotFoundException to come
			// back as an Error reply keeping the request's name.
			Message reply = Handle("Print", new Dictionary<string, string>());

			Assert.Equal("Print", reply.Name);
			Assert.Equal(MessageType.Error, reply.Type);
			Assert.Equal(typeof(KeyNotFoundException).ToString(), reply.MessageContents["errorType"]);
			Assert.NotEmpty(reply.MessageContents["errorMessage"]);
		}

		[Fact]
		public void BytesThatAreNoMessageThrow()
		{
			// Each input fails at a different step: one byte is an odd length that strict UTF-16
			// rejects, one line has no type line, Question is no MessageType for Enum.Parse, and
			// name has no '='.
			Assert.ThrowsAny<ArgumentException>(() => handler.Handle(new byte[] { 0x41 }));
			Assert.Throws<FormatException>(() => handler.Handle(Encoding.Unicode.GetBytes("SaveProperty")));
			Assert.Throws<ArgumentException>(() => handler.Handle(Encoding.Unicode.GetBytes("SaveProperty\nQuestion")));
			Assert.Throws<FormatException>(() => handler.Handle(Encoding.Unicode.GetBytes("SaveProperty\nRequest\nname")));
		}

		[Fact]
		public void APropertyNeverSavedReadsEmpty()
		{
			Message reply = Handle("ReadProperty", new Dictionary<string, string> { { "name", "neverSaved" } });

			// The reply's result is the text of GetPropertyCommand's false Result, and the null
			// value is sent as empty.
			Assert.Equal("False", reply.MessageContents["result"]);
			Assert.Equal("", reply.MessageContents["value"]);
		}

		[Fact]
		public void AuthUserPassAnswersWhatWasTypedAndRememberMeFillsTheNextDialog()
		{
			ForgetRememberedLogin();
			Task<Message> first = Start("AuthUserPass", new Dictionary<string, string> { { "job", "Report.pdf" }, { "login", "alice" }, { "message", "" }, { "timeout", "60" } });
			UsernamePasswordDialog dialog = WaitForForm<UsernamePasswordDialog>("Job: Report.pdf");
			Assert.Equal("alice", dialog.login.Text);

			// Without a password the dialog stays open.
			Click(dialog, "print");
			// Wait returning false after 300 ms shows the request is still pending.
			Assert.False(first.Wait(300));
			dialog.Invoke(new Action(() =>
			{
				dialog.password.Text = "s3cret";
				((CheckBox)dialog.Controls["rememberme"]).Checked = true;
			}));
			Click(dialog, "print");
			Message reply = first.Result;
			Assert.Equal(new[] { "OK", "alice", "s3cret" }, new[] { reply.MessageContents["result"], reply.MessageContents["login"], reply.MessageContents["password"] });

			// This request sends an empty login and no password is typed, so the expected alice
			// and s3cret must come from what remember me saved.
			Task<Message> second = Start("AuthUserPass", new Dictionary<string, string> { { "job", "Memo.doc" }, { "login", "" }, { "message", "" }, { "timeout", "60" } });
			Click(WaitForForm<UsernamePasswordDialog>("Job: Memo.doc"), "print");
			reply = second.Result;
			// Cleared before the asserts, so a failure leaves no saved password in the registry.
			ForgetRememberedLogin();
			Assert.Equal(new[] { "OK", "alice", "s3cret" }, new[] { reply.MessageContents["result"], reply.MessageContents["login"], reply.MessageContents["password"] });
		}

		[Fact]
		public void AuthUserPassCancelsWhenTheTimeoutPasses()
		{
			// The timeout text is parsed as whole seconds, here 2.
			Task<Message> request = Start("AuthUserPass", new Dictionary<string, string> { { "job", "Late.pdf" }, { "login", "bob" }, { "message", "" }, { "timeout", "2" } });
			UsernamePasswordDialog dialog = WaitForForm<UsernamePasswordDialog>("Job: Late.pdf");
			// The timer calls back on a thread of the pool: the dialog must still close on its own thread.
			bool closedOnItsThread = false;
			dialog.Invoke(new Action(() => dialog.FormClosing += (sender, e) => closedOnItsThread = !dialog.InvokeRequired));

			Assert.Equal("Cancel", request.Result.MessageContents["result"]);
			Assert.True(closedOnItsThread);
			// After a timeout the test expects a box titled Timeout, and closes it on its own
			// thread so it stays open for no later test.
			Form timeoutBox = WaitForForm<Form>("Timeout");
			timeoutBox.Invoke(new Action(timeoutBox.Close));
		}

		[Fact]
		public void MessageAnswersTheButtonPressed()
		{
			// Buttons and icon are enum member names, so YesNo gives a box with Yes and No
			// buttons.
			Task<Message> request = Start("Message", new Dictionary<string, string> { { "message", "Paper is out" }, { "caption", "Printer" }, { "buttons", "YesNo" }, { "icon", "Question" } });
			Form box = WaitForForm<Form>("Printer");
			// The box's temporary owner is a MainForm: its tray icon is hidden here, as Mono hangs finalizing one still shown.
			MainForm owner = WaitForForm<MainForm>("GardaTra printer");
			owner.Invoke(new Action(owner.DisableSystrayIcon));
			// The ampersand is stripped because a button's text may carry a mnemonic marker.
			box.Invoke(new Action(() => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "No").PerformClick()));

			Assert.Equal("No", request.Result.MessageContents["result"]);
		}
	}
}

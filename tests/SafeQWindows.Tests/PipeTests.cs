/*
 * Tests for the named-pipe transport: a server stream, a client stream, the pipe security classes
 * and MainForm.PipeServer working over them. Each test builds its pipe from a fresh GUID-based
 * name, so no two streams share a pipe. Exchange runs one request and reply: the server begins
 * waiting, the client connects and writes a request serialized by the shared parser,
 * ReceiveAndReply answers it, and the client parses the reply. The other tests check the security
 * attributes the server stream allocates, the error and cancel paths, and how NamedPipeSecurity
 * stores and removes access and audit rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using SafeQUIClient.NamedPipes.Client;
using SafeQUIClient.NamedPipes.NativeMethods;
using SafeQUIClient.NamedPipes.Security;
using SafeQUIClient.NamedPipes.Server;
using SafeQUIClient.Parsers;
using SafeQWindows;
using Xunit;

namespace SafeQWindows.Tests
{
	/// <summary>
	/// The pipe transport over the Windows API stand-in: server stream, client end and pipe security
	/// </summary>
	public class PipeTests
	{
		/// <summary>
		/// One parser both serializes requests on the client side and parses replies, so both ends
		/// of Exchange use the same byte format.
		/// </summary>
		private readonly SafeQUnicodeParser parser = new SafeQUnicodeParser();

		private static NamedPipeServerStream NewServerStream(out string pipeName)
		{
			// The "N" format gives 32 hex digits with no hyphens, so every call yields a new pipe
			// name.
			pipeName = @"\\.\pipe\safeq_test_" + Guid.NewGuid().ToString("N");
			return new NamedPipeServerStream(pipeName, PipeDirection.Duplex, PipeMode.MessageType | PipeMode.MessageRead, 0, null);
		}

		// Reads back the security attributes that a server stream hands to CreateNamedPipe.
		private class SecurityAttributesOf : NamedPipeServerStream
		{
			public PipeNativeMethods.SECURITY_ATTRIBUTES Attributes;
			public PipeNativeMethods.SECURITY_DESCRIPTOR Descriptor;

			public SecurityAttributesOf(string pipeName)
				: base(pipeName, PipeDirection.Duplex, PipeMode.MessageType | PipeMode.MessageRead, 0, null)
			{
				IntPtr attributesPtr = IntPtr.Zero, descriptorPtr = IntPtr.Zero;
				// The structures are copied into managed fields before FreeSecurityPointers runs,
				// because the pointers cannot be read once freed.
				AllocSecurityPointers(ref attributesPtr, ref descriptorPtr);
				Attributes = (PipeNativeMethods.SECURITY_ATTRIBUTES)Marshal.PtrToStructure(attributesPtr, typeof(PipeNativeMethods.SECURITY_ATTRIBUTES));
				Descriptor = (PipeNativeMethods.SECURITY_DESCRIPTOR)Marshal.PtrToStructure(descriptorPtr, typeof(PipeNativeMethods.SECURITY_DESCRIPTOR));
				FreeSecurityPointers(ref attributesPtr, ref descriptorPtr);
			}
		}

		// One connection, as PipeServer.Start serves it: wait, receive and reply, end the wait.
		private Message Exchange(MainForm.PipeServer server, string name, Dictionary<string, string> parameters)
		{
			string pipeName;
			using (NamedPipeServerStream stream = NewServerStream(out pipeName))
			{
				// The wait is started before the client is created, so the client's connection
				// completes this pending wait.
				IAsyncResult ar = stream.BeginWaitForConnection();
				using (NamedPipeClientStream client = new NamedPipeClientStream(pipeName))
				{
					// The whole request is written before the server reads, so ReceiveAndReply
					// finds a complete message in the stream.
					client.Write(parser.GetBytesFromMessage(new Message(name, MessageType.Request, parameters)));
					// The 5000 ms limit turns a connection that never arrives into a failed
					// assertion instead of a hung test.
					Assert.True(ar.AsyncWaitHandle.WaitOne(5000));
					server.ReceiveAndReply(stream);
					stream.EndWaitForConnection(ar);
					// Checked after the reply, this shows that answering a request leaves the pipe
					// connected.
					Assert.True(stream.IsConnected);
					return parser.GetMessageFromBytes(client.ReadMessage());
				}
			}
		}

		[Fact]
		public void ALongPropertyGoesThroughThePipeWholeBothWays()
		{
			// Both exchanges go through this one server, so the second request reads the value
			// that the first one saved.
			MainForm.PipeServer server = new MainForm.PipeServer();
			// 10000 bytes of UTF-16 text: ReceiveAndReply needs three 4096-byte reads for it.
			string value = new string('v', 5000);

			Message saved = Exchange(server, "SaveProperty", new Dictionary<string, string> { { "name", "pipeTest" }, { "value", value } });
			Message read = Exchange(server, "ReadProperty", new Dictionary<string, string> { { "name", "pipeTest" } });

			Assert.Equal(MessageType.Response, saved.Type);
			// The result arrives as the text "True", not as a boolean.
			Assert.Equal("True", saved.MessageContents["result"]);
			Assert.Equal("ReadProperty", read.Name);
			// The whole 5000-character string is compared, so any data lost or repeated at a read
			// boundary fails the test.
			Assert.Equal(value, read.MessageContents["value"]);
		}

		[Fact]
		public void TheServerPipeHasNoNullDaclAndNoInheritableHandle()
		{
			using (SecurityAttributesOf stream = new SecurityAttributesOf(@"\\.\pipe\safeq_test_" + Guid.NewGuid().ToString("N")))
			{
				// A bInheritHandle of 0 means child processes do not inherit the pipe handle.
				Assert.Equal(0, stream.Attributes.bInheritHandle);
				// SE_DACL_PRESENT (0x4) with no DACL is a null DACL: full access for every user.
				Assert.False((stream.Descriptor.control & 0x4) != 0 && stream.Descriptor.dacl == IntPtr.Zero);
			}
		}

		[Fact]
		public void ReadAfterTheClientClosedWithoutWritingThrows()
		{
			string pipeName;
			using (NamedPipeServerStream stream = NewServerStream(out pipeName))
			{
				IAsyncResult ar = stream.BeginWaitForConnection();
				// The client connects and closes at once without writing anything, so the server's
				// next read finds a closed pipe.
				new NamedPipeClientStream(pipeName).Dispose();
				stream.EndWaitForConnection(ar);

				IOException e = Assert.Throws<IOException>(() => stream.Read(new byte[16], 0, 16));
				Assert.Equal("The pipe was closed by the client.", e.Message);
			}
		}

		[Fact]
		public void CancelEndsAWaitThatNoClientAnswers()
		{
			string pipeName;
			using (NamedPipeServerStream stream = NewServerStream(out pipeName))
			{
				PipeAsyncResult ar = (PipeAsyncResult)stream.BeginWaitForConnection();
				// A 200 ms wait that times out confirms that no client has connected before the
				// cancel.
				Assert.False(ar.AsyncWaitHandle.WaitOne(200));

				stream.CancelWaitForConnection(ar);

				// After the cancel, the thread that carried the wait must finish within 5 seconds.
				Assert.True(ar.DedicatedThread.Join(5000));
				Assert.False(ar.IsCompleted);
				Assert.False(stream.IsConnected);
			}
		}

		[Fact]
		public void AccessAndAuditRulesAreAddedSetRemovedAndReadBack()
		{
			NamedPipeSecurity security = new NamedPipeSecurity();
			SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
			// AccessMaskFromRights turns the rights enum into the integer mask that the rule
			// constructor takes.
			int read = PipeAccessRule.AccessMaskFromRights(PipeAccessRights.Read, AccessControlType.Allow);
			int readWrite = PipeAccessRule.AccessMaskFromRights(PipeAccessRights.ReadWrite, AccessControlType.Allow);
			int fullControl = PipeAccessRule.AccessMaskFromRights(PipeAccessRights.FullControl, AccessControlType.Allow);

			security.AddAccessRule(new PipeAccessRule(everyone, read, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
			security.AddAccessRule(new PipeAccessRule(users, readWrite, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
			// Set replaces every allow rule of the identity.
			security.SetAccessRule(new PipeAccessRule(everyone, fullControl, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
			AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
			// Two rules remain: Everyone's read rule replaced by full control, and the users'
			// read-write rule.
			Assert.Equal(2, rules.Count);
			// The rule is picked by identity, so the test does not depend on the order of the
			// rules.
			PipeAccessRule everyoneRule = Assert.IsType<PipeAccessRule>(rules[0].IdentityReference == everyone ? rules[0] : rules[1]);
			Assert.Equal(PipeAccessRights.FullControl, everyoneRule.PipeAccessRights);

			// RemoveAccessRule stops in Mono's DiscretionaryAcl.RemoveAccess, which Mono leaves unimplemented.
			security.RemoveAccessRuleSpecific(new PipeAccessRule(users, readWrite, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
			// The specific removal matches only a rule with the same identity, mask, flags and
			// type, so it must pass the full-control mask that SetAccessRule stored.
			security.RemoveAccessRuleSpecific(new PipeAccessRule(everyone, fullControl, false, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
			Assert.Empty(security.GetAccessRules(true, true, typeof(SecurityIdentifier)));

			// The audit rule records only failed access attempts by the users group.
			security.AddAuditRule(new PipeAuditRule(users, readWrite, false, InheritanceFlags.None, PropagationFlags.None, AuditFlags.Failure));
			AuthorizationRuleCollection audits = security.GetAuditRules(true, true, typeof(SecurityIdentifier));
			PipeAuditRule audit = Assert.IsType<PipeAuditRule>(Assert.Single(audits));
			Assert.Equal(users, audit.IdentityReference);
			Assert.Equal(AuditFlags.Failure, audit.AuditFlags);
			// The rule that was read back is passed to the removal, so every field matches the
			// stored entry exactly.
			security.RemoveAuditRuleSpecific(audit);
			Assert.Empty(security.GetAuditRules(true, true, typeof(SecurityIdentifier)));
		}
	}
}

using MaterialSkin;
using MaterialSkin.Controls;
using SafeQUIClient.CommandHandlers;
using SafeQUIClient.Commands;
using SafeQUIClient.NamedPipes.Server;
using SafeQUIClient.Parsers;
using Message = SafeQUIClient.Parsers.Message;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace SafeQWindows
{
    /// <summary>
    /// Hidden tray host: the form is disabled and sized 0 by 0, and it owns the pipe server and the
    /// tray icon. Its menu text is localized in the constructor.
    /// </summary>
    public class MainForm : Form
    {
        private MaterialContextMenuStrip materialContextMenuStrip1;
        private ToolStripMenuItem version10ToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem showLogFileToolStripMenuItem;
        private ToolStripMenuItem supportGardaTraToolStripMenuItem;
        private ToolStripMenuItem quitToolStripMenuItem;

        /// <summary>
        /// Server Thread
        /// </summary>
        internal class PipeServer
        {
            private const int bufferLength = 4096;               // Length of the buffer for stream operations (read, write).
            private const int maxEventCreationAttempts = 20;     // Number of attempts to open/create global event before give it up
            private readonly EventWaitHandle handleStopEvent;    // The event for the stop notification

            /// <summary>
            /// Create a new pipe stream and start the waiting operation
            /// </summary>
            /// <param name="stream">It will be filled with a new instance of NamedPipeStreamServer</param>
            /// <returns>the asynchronous wait operation result</returns>
            private IAsyncResult OpenPipeStream(ref NamedPipeServerStream stream)
            {
                string pipeName = GetPipeName();
                try
                {
                    // The message-type flags go with ReceiveAndReply, which keeps reading until
                    // IsMessageComplete.
                    stream = new NamedPipeServerStream(pipeName, PipeDirection.Duplex, PipeMode.MessageType | PipeMode.MessageRead, 0, null);
                }
                catch (ApplicationException e)
                {
                    Console.WriteLine(e.ToString());
                }

                // The caller gets the wait handle here, and the new stream through the ref
                // parameter.
                return stream.BeginWaitForConnection();
            }

            // Event handler to process the message
            private readonly MessageHandler handler = new MessageHandler();

            /// <summary>
            /// Initializes a new instance of a PipeServer object
            /// </summary>
            public PipeServer()
            {
                // create global event
                handleStopEvent = CreateGlobalEvent("safeQClientWindowsStopEvent");
            }

            /// <summary>
            /// Creates a global event with specified name
            /// </summary>
            /// <param name="eventName">the name of the event</param>
            /// <returns>the event instance</returns>
            private EventWaitHandle CreateGlobalEvent(string eventName)
            {
                // Stays null, and is returned as null, when every attempt fails.
                EventWaitHandle ewh = null;

                // The access rules to will apply to the new EventWaitHandle when it's created.
                // The sync object (event) will be accessible to all users but can only be controlled by administrators.
                EventWaitHandleAccessRule ewhRule1 = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), EventWaitHandleRights.Synchronize, AccessControlType.Allow);
                EventWaitHandleAccessRule ewhRule2 = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow);
                EventWaitHandleSecurity ewhSecurity = new EventWaitHandleSecurity();
                try
                {
                    // Each rule is set in its own try, so if one fails the other can still be
                    // applied.
                    ewhSecurity.SetAccessRule(ewhRule1);
                }
                catch (Exception e)
                {
                    Console.WriteLine("SetAccessRule 1 failed");
                    Console.WriteLine("Exception: " + e);
                }
                try
                {
                    ewhSecurity.SetAccessRule(ewhRule2);
                }
                catch (Exception e)
                {
                    Console.WriteLine("SetAccessRule 2 failed");
                    Console.WriteLine("Exception: " + e);
                }

                // loop attemping to create or open event
                bool eventCreated = false;
                // At most 20 attempts with a 500 ms pause after each failure, about 10 seconds in
                // all.
                for (int attempt = 0; attempt < maxEventCreationAttempts; attempt++)
                {
                    // The name of the event must be prefixed with 'Global\' to allow it to be created in a different session than the process running it (for different users session).
                    string uniqueEventName = @"Global\" + eventName;
                    bool exception = false;
                    try
                    {
                        // Manual reset keeps the event signalled once set, so every waiting helper
                        // in every session sees the stop. createdNew is ignored: creating the
                        // event and opening an existing one both count as success, and the
                        // security rules apply only when it is newly created.
                        ewh = new EventWaitHandle(initialState: false, mode: EventResetMode.ManualReset, name: uniqueEventName, createdNew: out _, eventSecurity: ewhSecurity); // Create the sync object
                        eventCreated = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Raised when the event already exists and this user asks for more than
                        // the rules grant; only administrators have full control.
                        exception = true;
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        exception = true;
                    }
                    if (exception)
                    {
                        Console.WriteLine("Unable to open event with full access, trying to open event for synchronization only");
                        try
                        {
                            // Synchronize is the right granted to everyone, and it is all that
                            // WaitAny needs.
                            ewh = EventWaitHandle.OpenExisting(uniqueEventName, EventWaitHandleRights.Synchronize);
                            eventCreated = true;
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                            Console.WriteLine("The event cannot be opened for synchronization because does not exist, trying again...");
                        }
                    }
                    if (!eventCreated)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(500));
                        continue;
                    }

                    break;
                }

                if (!eventCreated)
                {
                    Console.WriteLine("Giving up, the event cannot be opened or created");
                    Application.Exit();
                }
                return ewh;
            }

            /// <summary>
            /// The main loop
            /// </summary>
            public void Start()
            {
                // Create a new pipe stream and obtain the wait operation
                NamedPipeServerStream pipeStream = null;
                IAsyncResult ar = OpenPipeStream(ref pipeStream);
                bool stop = false;
                do
                {
                    // Index 0 is the pending connection and index 1 is the stop event. When both
                    // are signalled, WaitAny returns the lower index, so a waiting client is
                    // served before the stop.
                    switch (WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, handleStopEvent }))
                    {
                        case 0: // new connection
                            Console.WriteLine("Incoming connection request");

                            // Create and await a new client connection in advance, so as to avoid missing connections
                            NamedPipeServerStream pipeStreamNextClient = null;
                            IAsyncResult arNextClient = OpenPipeStream(ref pipeStreamNextClient);

                            // Receive and reply request
                            ReceiveAndReply(pipeStream);

                            // End the wait on the current instance, release it and put next instance in place
                            pipeStream.EndWaitForConnection(ar);
                            pipeStream.Dispose();
                            pipeStream = pipeStreamNextClient;

                            // Update data for next connection operations
                            ar = arNextClient;
                            break;

                        default: // stop event
                            Console.WriteLine("Termination request");
                            // Only the pending wait is cancelled. The loop then ends, Start
                            // returns, and ServerThread exits the application.
                            pipeStream.CancelWaitForConnection(ar);
                            stop = true;
                            break;
                    }
                } while (!stop);
            }

            private string GetPipeName()
            {
                var identification = WindowsIdentity.GetCurrent();

                NTAccount ntAccount = (NTAccount)identification.User.Translate(typeof(NTAccount));
                Console.WriteLine("Account: " + ntAccount);

                string userName = ntAccount.Value.Remove(0, ntAccount.Value.IndexOf('\\') + 1);
                Console.WriteLine("User Name: " + userName);

                string pipeName = string.Format(@"\\.\pipe\safeq_{0}", userName);
                Console.WriteLine("Pipe Name: " + pipeName);

                return pipeName;
            }

            /// <summary>
            /// Receive a complete message from the client and send a reply
            /// </summary>
            /// <param name="pipeStream">the pipe stream being used for the communication</param>
            public void ReceiveAndReply(NamedPipeServerStream pipeStream)
            {
                // Create a receive buffer and a stream to store the whole message
                byte[] buffer = new byte[bufferLength];
                // Collects a message of any length across 4096-byte reads; 10000 bytes arrive as
                // 4096 + 4096 + 1808.
                MemoryStream ms = new MemoryStream();

                try
                {
                    // Receive a message from client
                    do
                    {
                        // Read a portion of the message
                        int numBytes = pipeStream.Read(buffer, 0, bufferLength);

                        // Save it on the memory stream
                        ms.Write(buffer, 0, numBytes);
                    } while (!pipeStream.IsMessageComplete); // until all the message is read

                    // Handle the message
                    byte[] replyBytes = handler.Handle(ms.ToArray());

                    // Send the reply
                    pipeStream.Write(replyBytes, 0, replyBytes.Length);
                }
                catch (Exception e)
                {
                    // A failure in reading, handling or writing is only logged, and no reply is
                    // sent on this connection.
                    Console.WriteLine(e.ToString());
                }
                // Runs after both success and failure. It starts a trim in the background and does
                // not block.
                Program.ReduceMemoryConsumption();
            }
        }

        /// <summary>
        /// Process the received messages
        /// </summary>
        internal class MessageHandler
        {
            // Text Parser to handle the messages
            private readonly IParser parser = new SafeQUnicodeParser();

            // The available messages and their correspondent handler
            private readonly Dictionary<string, CommandHandler> handlers = new Dictionary<string, CommandHandler>();

            /// <summary>
            /// Create an instance
            /// </summary>
            public MessageHandler()
            {
                // Keys must match the message names the client sends. An unknown name makes the
                // lookup in Handle throw, and the client gets an Error reply.
                handlers.Add("AuthUserPass", new AuthenticateUsernamePassword());
                handlers.Add("Message", new ShowMessage());
                handlers.Add("SaveProperty", new SaveProperty());
                handlers.Add("ReadProperty", new GetProperty());
            }

            /// <summary>
            /// Process a message from client
            /// </summary>
            /// <param name="byteMessage">the bytes representing the message</param>
            /// <returns>the bytes representing the message to send as answer</returns>
            public byte[] Handle(byte[] byteMessage)
            {
                // Parsing happens outside the try, so a message that cannot be parsed gets no
                // Error reply; ReceiveAndReply logs the failure instead.
                Message message = parser.GetMessageFromBytes(byteMessage);

                try
                {
                    // Get the message handler
                    CommandHandler commandHandler = handlers[message.Name];

                    // Create the corresponding command
                    Command command = commandHandler.Create(message.MessageContents);

                    // Execute the command
                    command.Execute();

                    Dictionary<string, string> parameters = commandHandler.GetResultParameters(command);

                    // Add throws if the handler's parameters already hold "result", and that turns
                    // the reply into an Error reply.
                    parameters.Add("result", command.Result.ToString());

                    // Create the answer message
                    Message reply = new Message(message.Name, MessageType.Response, parameters);

                    // Return the result as bytes
                    return parser.GetBytesFromMessage(reply);
                }
                catch (Exception e)
                {
                    // The error reply keeps the request's name, so the client can match it to its
                    // request.
                    Dictionary<string, string> parameters = new Dictionary<string, string>()
                    {
                        { "errorType", e.GetType().ToString() },
                        { "errorMessage", e.Message },
                    };

                    // Create the answer message
                    Message reply = new Message(message.Name, MessageType.Error, parameters);

                    // Return the result as bytes
                    return parser.GetBytesFromMessage(reply);
                }
            }
        }

        // Pipe Server solution
        private readonly PipeServer server = new PipeServer();
        public NotifyIcon mainIcon;
        private IContainer components = null;

        public MainForm()
        {
            InitializeComponent();
            WindowState = FormWindowState.Minimized;

            // The language comes from the installed OS UI culture, not the user's culture. Any
            // language other than French falls back to English.
            var culture = System.Globalization.CultureInfo.InstalledUICulture;
            // The base name must match the embedded resource name, including its namespace.
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("SafeQWindows.Traductions.Res", typeof(MainForm).Assembly);
            var ci = System.Globalization.CultureInfo.CurrentCulture;


            var codeLangue = culture.TwoLetterISOLanguageName.ToLower();
            if (codeLangue == "fr")
            {
                ci = System.Globalization.CultureInfo.CreateSpecificCulture("fr");
            }
            else
            {
                ci = System.Globalization.CultureInfo.CreateSpecificCulture("en");
            }

            quitToolStripMenuItem.Text = rm.GetString("quit", ci);

            showLogFileToolStripMenuItem.Text = rm.GetString("log", ci);
        }

        /// <summary>
        /// Hide application tray icon when app is closed
        /// </summary>
        public void DisableSystrayIcon()
        {
            mainIcon.Visible = false;
        }

        /// <summary>
        /// Runs on the thread started in Main. Every path ends in Application.Exit, which stops the
        /// message loop and so ends the helper.
        /// </summary>
        public void ServerThread(object data)
        {
            try
            {
                Program.ReduceMemoryConsumption();
                // Wait one seconds to ensure that the UI is started to avoid locks
                Thread.Sleep(TimeSpan.FromSeconds(1));
                // A file named "lock" next to the executable stops the server from starting.
                var lockFile = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\lock";
                if(File.Exists(lockFile))
                {
                    Console.WriteLine("Client start is prohibited by existing lock file: {0}", lockFile);
                    Application.Exit();
                }
                else
                {
                    // Create the server
                    Console.WriteLine("Starting pipe server...");
                    server.Start();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e);
            }
            Application.Exit();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {

        }

        private void quitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Ends the process at once, so the code after Application.Run in Main never runs.
            System.Environment.Exit(0);
        }

        private void showLogFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Must be the same path that Program.Main opens for the log.
            Process.Start(Path.GetTempPath() + @"GardaTra\Printers\SafeQClientUI.log");
        }

        private void supportGardaTraToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start("https://helpdesk.example/hc/en-us/sections/print-scan-and-copy");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The disabled, 0 by 0, topmost form only hosts the tray icon and serves
        /// as a temporary message box owner.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.mainIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.materialContextMenuStrip1 = new MaterialSkin.Controls.MaterialContextMenuStrip();
            this.version10ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.showLogFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.supportGardaTraToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.quitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.materialContextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainIcon
            // 
            this.mainIcon.ContextMenuStrip = this.materialContextMenuStrip1;
            this.mainIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("mainIcon.Icon")));
            this.mainIcon.Text = "GardaTra printer V1.0";
            this.mainIcon.Visible = true;
            // 
            // materialContextMenuStrip1
            // 
            this.materialContextMenuStrip1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(255)))));
            this.materialContextMenuStrip1.Depth = 0;
            this.materialContextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.version10ToolStripMenuItem,
            this.toolStripSeparator1,
            this.showLogFileToolStripMenuItem,
            this.supportGardaTraToolStripMenuItem,
            this.quitToolStripMenuItem});
            this.materialContextMenuStrip1.MouseState = MaterialSkin.MouseState.HOVER;
            this.materialContextMenuStrip1.Name = "materialContextMenuStrip1";
            this.materialContextMenuStrip1.Size = new System.Drawing.Size(166, 98);
            // 
            // version10ToolStripMenuItem
            // 
            this.version10ToolStripMenuItem.Enabled = false;
            this.version10ToolStripMenuItem.Name = "version10ToolStripMenuItem";
            this.version10ToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.version10ToolStripMenuItem.Text = "Version 1.0";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(162, 6);
            // 
            // showLogFileToolStripMenuItem
            // 
            this.showLogFileToolStripMenuItem.Name = "showLogFileToolStripMenuItem";
            this.showLogFileToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.showLogFileToolStripMenuItem.Text = "Show log file";
            this.showLogFileToolStripMenuItem.Click += new System.EventHandler(this.showLogFileToolStripMenuItem_Click);
            // 
            // supportGardaTraToolStripMenuItem
            // 
            this.supportGardaTraToolStripMenuItem.Name = "supportGardaTraToolStripMenuItem";
            this.supportGardaTraToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.supportGardaTraToolStripMenuItem.Text = "Support GardaTra";
            this.supportGardaTraToolStripMenuItem.Click += new System.EventHandler(this.supportGardaTraToolStripMenuItem_Click);
            // 
            // quitToolStripMenuItem
            // 
            this.quitToolStripMenuItem.Name = "quitToolStripMenuItem";
            this.quitToolStripMenuItem.Size = new System.Drawing.Size(165, 22);
            this.quitToolStripMenuItem.Text = "Quit";
            this.quitToolStripMenuItem.Click += new System.EventHandler(this.quitToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.Enabled = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GardaTra printer";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.materialContextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}

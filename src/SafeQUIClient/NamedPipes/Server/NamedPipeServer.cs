using System;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using SafeQUIClient.NamedPipes.Client;

namespace SafeQUIClient.NamedPipes.Server
{
    /// <summary>
    /// A class containing the server side of a named pipe connection
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, Unrestricted = true)]
    public class NamedPipeServer : IDisposable
    {

        /// <summary>
        /// Disposes the object
        /// </summary>
        /// <param name="disposing">Indicates whether the method call comes from a Dispose method (value is <b>true</b>) or from a finalizer (value is <b>false</b>).</param>
        public void Dispose(bool disposing)
        {
  
        }

        public void Close()
        {

        }

        /// <summary>
        /// Nothing is held here: Close and Dispose(bool) are empty, and Dispose() only forwards to
        /// Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

    }
}

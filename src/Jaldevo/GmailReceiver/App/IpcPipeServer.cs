/*
 * Receives text from other processes over a local named pipe and hands each batch of lines to a
 * callback on the WPF UI thread. Open creates a single-instance pipe and starts an asynchronous
 * wait. Each connection is handled in pipeServer_Connected, which reads lines until the client
 * closes its end, disconnects, queues a MessageDispatcher for the UI thread, and starts the next
 * wait on the same stream. Open, Close and the callback share _pipeServer under _syncRoot, so
 * Close waits for any read in progress to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;

namespace Jaldevo.GmailReceiver.App
{
    public class IpcPipeServer
    {
        #region - Fields -
        private NamedPipeServerStream? _pipeServer;

        private readonly string _pipeName;
        private readonly object _syncRoot = new();

        private readonly Action<IEnumerable<string>> _receiveMessage;
        #endregion - Fields -

        #region - Constructors -
        public IpcPipeServer(
            string pipeName,
            Action<IEnumerable<string>> receiveMessage)
        {
            _pipeName = pipeName;
            _receiveMessage = receiveMessage;
        }
        #endregion - Constructors -

        #region - Public Methods -
        public void Open()
        {
            lock (_syncRoot)
            {
                // The name is the shared prefix plus the caller's name. A limit of one instance
                // allows a single client at a time, and Asynchronous is required for
                // BeginWaitForConnection.
                _pipeServer = new NamedPipeServerStream(
                    Consts.Pipe.PIPE_HEADER_NAME + _pipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                _pipeServer.GetAccessControl().AddAccessRule(AllowInteractiveOrServiceAccess());

                _pipeServer.BeginWaitForConnection(this.pipeServer_Connected, _pipeServer);
            }
        }

        public void Close()
        {
            lock (_syncRoot)
            {
                _pipeServer?.Close();
                _pipeServer = null;
            }
        }
        #endregion - Public Methods -

        #region - Private Methods -
        /// <summary>
        /// Allows read and write for the Authenticated Users well-known SID; a null domain is
        /// accepted because that SID is built in.
        /// </summary>
        private PipeAccessRule AllowInteractiveOrServiceAccess()
        {
            var sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            return new PipeAccessRule(sid, PipeAccessRights.ReadWrite, AccessControlType.Allow);
        }

        private void pipeServer_Connected(IAsyncResult ar)
        {
            var dispatcher = new MessageDispatcher { Owner = this };

            lock (_syncRoot)
            {
                // A wait left over from a closed stream completes with the old stream as its
                // state. That no longer matches _pipeServer, so the wait is dropped without
                // starting a new one.
                if (ar.AsyncState == _pipeServer)
                {
                    try
                    {
                        _pipeServer!.EndWaitForConnection(ar);

                        dispatcher.Messages = readMessages();

                        // Disconnected before the dispatch, so a failing dispatch leaves nothing
                        // connected for the wait below.
                        _pipeServer.Disconnect();

                        // Handle the message on the UI thread. Queued, not waited for: the UI
                        // thread may be waiting for this lock in Close.
                        Application.Current.Dispatcher.BeginInvoke(new Action(dispatcher.Dispatch));
                    }
                    finally
                    {
                        // Runs even if reading throws, so the stream keeps listening for the next
                        // client.
                        _pipeServer?.BeginWaitForConnection(pipeServer_Connected, _pipeServer);
                    }
                }
            }
        }

        /// <summary>
        /// Uses StreamReader's default UTF-8 and reads until the client closes its side, so a
        /// client writing "a\nb\n" yields ["a", "b"]; _syncRoot stays held for the whole read.
        /// </summary>
        private IEnumerable<string> readMessages()
        {
            var result = new List<string>();

            // Read the request from the client.
            var reader = new StreamReader(_pipeServer!);

            while (!reader.EndOfStream)
            {
                result.Add(reader.ReadLine()!);
            }

            return result;
        }
        #endregion - Private Methods -

        internal sealed class MessageDispatcher
        {
            public IpcPipeServer? Owner;
            public IEnumerable<string>? Messages;

            internal void Dispatch()
            {
                var receiveMessage = Owner!._receiveMessage;

                if (receiveMessage == null)
                {
                    return;
                }

                receiveMessage.Invoke(Messages!);
            }
        }
    }
}

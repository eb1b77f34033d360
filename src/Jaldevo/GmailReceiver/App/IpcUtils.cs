/*
 * Hosts named-pipe servers in this process, kept in a dictionary by pipe name, and sends lines of
 * text to a server as a client. OpenServer opens an IpcPipeServer and registers it; CloseServer
 * closes and removes it. SendMessage connects to Consts.Pipe.PIPE_HEADER_NAME plus the given name,
 * writes each message as a line, then flushes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace Jaldevo.GmailReceiver.App
{
    public static class IpcUtils
    {
        private static readonly Dictionary<string, IpcPipeServer> PipeServers = new();

        public static void OpenServer(string pipeName, Action<IEnumerable<string>> receiveMessage)
        {
            var pipe = new IpcPipeServer(pipeName, receiveMessage);
            // The server is opened before it is stored, so if Open throws, nothing is registered.
            pipe.Open();
            PipeServers[pipeName] = pipe;
        }

        public static void CloseServer(string pipeName)
        {
            if (!PipeServers.TryGetValue(pipeName, out var pipe)) return;

            // Closed before removal so the stopped server never stays reachable through the
            // dictionary.
            pipe.Close();
            PipeServers.Remove(pipeName);
        }

        public static bool IsOpenedPipe(string pipeName)
        {
            // Only servers opened through this class in this process are seen.
            return PipeServers.TryGetValue(pipeName, out _);
        }

        public static void SendMessage(string pipeName, IEnumerable<string> messages)
        {
            using var pipeClient = new NamedPipeClientStream(".", $"{Consts.Pipe.PIPE_HEADER_NAME}{pipeName}", PipeDirection.Out, PipeOptions.Asynchronous, TokenImpersonationLevel.Delegation);

            // Waits up to 1000 ms; Connect throws TimeoutException if no server is listening.
            pipeClient.Connect(1000);

            SendMessageCore(messages, pipeClient);

            pipeClient.Flush();
        }

        private static void SendMessageCore(IEnumerable<string> messages, NamedPipeClientStream pipe)
        {
            var sw = new StreamWriter(pipe);
            foreach (var text in messages)
            {
                // One message a line, as the server reads them.
                sw.WriteLine(text);
            }

            sw.Flush();
        }
    }
}

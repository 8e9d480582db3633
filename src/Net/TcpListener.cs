/*
 * Accepts TCP connections on one port and keeps the set of live TcpClient objects. startListening
 * must run first: it creates the set, binds to every IPv4 address, uses the connection limit as
 * the listen backlog and posts the first accept. Each accept callback either closes a socket over
 * the limit or builds a TcpClient and adds it under a lock, then posts the next accept whatever
 * happened. Clients leave the set through removeClient, which TcpClient.Disconnect calls, or all
 * together through destroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ion.Core;

namespace Ion.Net
{
    class TcpListener
    {
        /// <summary>
        /// Serves both as the backlog passed to Listen and as the cap on the number of clients in
        /// the set.
        /// </summary>
        private int maxConnections = 1;
        public Socket socketHandler = null;
        public HashSet<TcpClient> clients;

        public bool startListening(int _port, int _maxConnections)
        {
            try
            {
                // Zero or negative values return false before any socket is made, so clients stays
                // null.
                if (_port <= 0 || _maxConnections <= 0)
                    return false;

                maxConnections = _maxConnections;

                clients = new HashSet<TcpClient>();
                socketHandler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socketHandler.Bind(new IPEndPoint(IPAddress.Any, _port));
                socketHandler.Listen(maxConnections);
                socketHandler.BeginAccept(new AsyncCallback(newConnection), socketHandler);

                IonEnvironment.getLog().WriteLine("TcpListenerServer->Listening on port " + _port + " for " + maxConnections + " connections");
                return true;
            }
            catch (Exception ex)
            {
                IonEnvironment.getLog().WriteError("TcpListenerServer->Setting up socket Exception : " + ex.Message);
                return false;
            }
        }

        private void newConnection(IAsyncResult iAr)
        {
            try
            {
                // AsyncState is the listening socket that was passed to BeginAccept.
                Socket s = ((Socket)iAr.AsyncState).EndAccept(iAr);
                IonEnvironment.getLog().WriteInformation("New connection from : " + s.RemoteEndPoint.ToString());

                // Over the limit, the new socket is closed right after accept and never gets a
                // TcpClient; accepting goes on.
                if (clients.Count >= maxConnections)
                {
                    s.Close();
                }
                else
                {
                    // The index equals the client count before this add. With 2 clients, the next
                    // gets index 2. A client whose first send or receive failed has closed already.
                    TcpClient client = new TcpClient(s, this.clientCount);
                    // The lock is shared with removeClient(TcpClient), which TcpClient.Disconnect
                    // calls from its own socket callbacks.
                    lock (clients)
                    {
                        if (!client.socket.SafeHandle.IsClosed)
                            clients.Add(client);
                    }
                }
            }
            catch (Exception ex)
            {
                IonEnvironment.getLog().WriteError("TcpListener->New connection : " + ex.ToString());
            }

            // This call sits outside the try, so the next accept is still posted after a failed
            // accept or a rejected socket.
            this.socketHandler.BeginAccept(new AsyncCallback(newConnection), this.socketHandler);
        }

        public void destroy()
        {
            foreach (TcpClient c in clients)
                c.Disconnect();

            clients = null;
        }

        public void removeClient(TcpClient client) { lock (clients) clients.Remove(client); }

        /// <summary>
        /// Removes the i-th client in the set's enumeration order, which is not the client's index
        /// field; an i outside the range removes nothing.
        /// </summary>
        public void removeClient(int i)
        {
            int look = 0;

            foreach (TcpClient c in clients)
            {
                if (look == i)
                {
                    clients.Remove(c);
                    return;
                }

                ++look;
            }
        }

        internal int clientCount { get { return clients.Count; } }
    }
}

/*
 * Wraps one accepted socket and runs an asynchronous receive loop into a 1024-byte buffer,
 * starting from the constructor after Handler.hello has run. Each completed receive is decoded
 * with the default encoding, logged and passed as text to IonEnvironment.packetClass.handle, and
 * the finally block then posts the next receive. Outgoing text is framed by sendData and written
 * asynchronously by rawSend. Socket errors and zero-byte receives all lead to Disconnect, which
 * acts only while the socket is still open.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Ion.Users;

namespace Ion.Net
{ 
    class TcpClient 
    { 
        public Socket socket; 
        public int index;
        /// <summary>
        /// A single shared receive buffer, so a message longer than 1024 bytes reaches the handler
        /// in several pieces, one per ReceivedData call.
        /// </summary>
        private byte[] dataBuffer = new byte[1024];
        AsyncCallback ReceiveCallback;
        AsyncCallback SendCallback;
        public UserObject userObject;
        public string pending = "";

        public TcpClient(Socket sock, int num)
        {
            index = num;
            socket = sock;

            ReceiveCallback = new AsyncCallback(ReceivedData);
            SendCallback = new AsyncCallback(sentData);

            // Handler.hello runs before the first receive is posted and before the listener adds
            // this client to its set.
            Handler.hello(this);

            WaitForData();
        }

        public void Disconnect()
        {
            // Only a socket not closed yet is closed, detached from its user and removed from the
            // listener; one whose connection failed (reset by the peer) no longer reports itself
            // connected, and is closed too.
            if (!socket.SafeHandle.IsClosed)
            {
                socket.Close();

                if(userObject != null)
                    userObject.remove();

                IonEnvironment.getTcpListener().removeClient(this);
                IonEnvironment.getLog().WriteInformation("Client " + this.index + " disconnected");
            }
        }

        private void ReceivedData(IAsyncResult iAr)
        {
            try
            {
                int c = 0;
                try
                {
                    c = socket.EndReceive(iAr);
                }
                catch
                {
                    Disconnect();
                }

                // If EndReceive threw, c is still 0, so the text is empty and the else branch
                // calls Disconnect again, which does nothing on the closed socket.
                var result = Encoding.Default.GetString(dataBuffer, 0, c);

                // A zero-byte receive means the peer closed the connection.
                if (result != "")
                {
                    IonEnvironment.getLog().WriteDebug("[]<--[" + index + "] " + result.Replace("\r\n", "{13}"));
                    IonEnvironment.packetClass.handle(result, this);
                }
                else
                    Disconnect();
            }
            catch (Exception ex)
            {
                IonEnvironment.getLog().WriteError("Data recieve error: " + ex.ToString());
                Disconnect();
            }
            finally
            {
                // Runs even after a disconnect; on a closed socket BeginReceive throws and the
                // catch in WaitForData calls Disconnect, which then does nothing.
                WaitForData();
            }
        }

        private void WaitForData()
        {
            try
            {
                socket.BeginReceive(dataBuffer, 0, dataBuffer.Length, SocketFlags.None, ReceiveCallback, socket);
            }
            catch { Disconnect(); }
        }

        public void sendData(string data) 
        { 
            // Each message is framed as "# " + data + CR + "##"; for data "OK" the text sent is "#
            // OK\r##".
            rawSend("# " + data + '\r' + "##"); 
            IonEnvironment.getLog().WriteDebug("[]-->[" + index + "] " + data.Replace("\r", "{13}"));
        }

        internal void rawSend(string data)
        {
            try
            {
                byte[] _dataBuffer;
                _dataBuffer = Encoding.Default.GetBytes(data);
                // Sends are not queued: each call encodes into its own new buffer, and only
                // sentData sees whether the send finished.
                socket.BeginSend(_dataBuffer, 0, _dataBuffer.Length, SocketFlags.None, SendCallback, null);
            }
            catch { Disconnect(); }
        }

        private void sentData(IAsyncResult iAr) 
        { 
            try 
            { 
                socket.EndSend(iAr); 
            } 
            catch
            {
                Disconnect();
            } 
        }
    }
}

/*
 * Line-based text connection exposing the same pooled-connection surface as the RCON client.
 * Connect opens the socket, starts a thread that reads lines and passes each to the console
 * callback, then sends the password as the first line. Send writes ASCII text plus a newline. Kill
 * closes the stream, reader and socket, stops the read loop and reports a disconnect, with the
 * connected flag deciding whether that disconnect report is raised.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public class WebTelnetConnection : IDisposable, IPooledConnection
    {
        private TcpClient _clientSocket { get; set; }
        private NetworkStream _serverStream { get; set; }
        private StreamReader recieverReader;
        private Thread _recieveThread { get; set; }
        /// <summary>
        /// Volatile because Kill clears it from other threads to end the read loop.
        /// </summary>
        private volatile bool runRecieverThread;
        private Action<IPooledRconResponse> _consoleCallback { get; set; }
        private Action<IPooledRconResponse> _errorInThread { get; set; }
        private Action<IPooledRconResponse> _fatalError { get; set; }
        private Action<bool> _connectedEvent { get; set; }

        public WebTelnetConnection(Action<IPooledRconResponse> consoleCallback, Action<IPooledRconResponse> errorInThread, Action<IPooledRconResponse> fatalError, Action<bool> connectedEvent = null)
        {
            Id = Guid.NewGuid();
            _consoleCallback = consoleCallback;
            _errorInThread = errorInThread;
            _fatalError = fatalError;
            _connectedEvent = connectedEvent;
        }

        /// <summary>
        /// The response callback is ignored; replies only arrive as lines through the console
        /// callback.
        /// </summary>
        public void Send(string message, Action<RconResponse> response)
        {
            Send(message);
        }

        public void Send(string message)
        {
            try
            {
                // ASCII encoding replaces any non-ASCII character with a question mark.
                byte[] outStream = Encoding.ASCII.GetBytes(message + "\n");
                _serverStream.Write(outStream, 0, outStream.Length);
                _serverStream.Flush();
                // Any successful write sets connected, including the exit line that Kill itself
                // sends.
                connected = true;
            }
            catch
            {

            }
        }

        private void DisconnectEvent(string message)
        {
            TelnetResponse response = new TelnetResponse();
            response.ConnectionId = Id;
            response.Content = message;
            _errorInThread.Invoke(response);
        }

        private void DataRecievedEvent(string message)
        {
            TelnetResponse response = new TelnetResponse();
            response.ConnectionId = Id;
            response.Content = message;
            _consoleCallback.Invoke(response);
        }

        public bool connected { get; set; }
        /// <summary>
        /// Can run from a caller or from the read thread; every error inside is swallowed.
        /// </summary>
        public void Kill()
        {
            try
            {
                try
                {
                    Send("exit");
                }
                catch
                {

                }

                // The false connected event fires on every call, whereas the disconnect report
                // below fires only while connected is still set.
                if (_connectedEvent != null)
                {
                    _connectedEvent.Invoke(false);
                }

                if (_serverStream != null)
                {
                    _serverStream.Close();
                }

                if (recieverReader != null)
                {
                    recieverReader.Close();
                }

                if (_clientSocket != null)
                {
                    _clientSocket.Close();
                }

                runRecieverThread = false;

                // Stops a second Kill, for example from the read loop after a failed read, from
                // reporting the disconnect again.
                if (connected == false)
                {
                    return;
                }

                connected = false;


                DisconnectEvent("Disconnected");
                if (_recieveThread != null)
                {
                    // Thread.Interrupt only wakes a thread blocked in a wait, sleep or join.
                    _recieveThread.Interrupt();
                }
            }
            catch (Exception)
            {

            }


        }

        public string Ip { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// Returns false only when the socket fails to connect; the Password property is left
        /// unchanged here.
        /// </summary>
        public bool Connect(string ip, int port, string password)
        {
            Ip = ip;
            Port = port;

            // A previous read thread is killed and joined before the socket is replaced, so the
            // old loop has ended before a new one starts.
            if (_recieveThread != null && _recieveThread.IsAlive)
            {
                Kill();
                _recieveThread.Join();
            }

            if (_clientSocket != null)
            {
                _clientSocket.Close();
            }

            _clientSocket = new System.Net.Sockets.TcpClient();

            // Connection exceptions are swallowed; the Connected check below decides the result.
            try
            {
                _clientSocket.Connect(ip, port);
            }
            catch
            {

            }


            if (_clientSocket.Connected == false)
            {
                // Reports connected=false through the event, plus a disconnect error if connected
                // was still set from earlier.
                Kill();

                return false;
            }
            _serverStream = _clientSocket.GetStream();

            runRecieverThread = true;

            _recieveThread = new Thread(() =>
            {
                // Created on the worker thread itself, so Kill closes the reader only once it
                // exists.
                recieverReader = new StreamReader(_serverStream);

                int errors = 0;

                while (_clientSocket.Connected == true && runRecieverThread == true)
                {
                    try
                    {
                        string response = recieverReader.ReadLine();

                        // A non-null line resets the count; a null line is counted, and the 52nd
                        // consecutive null calls Kill, which ends the loop.
                        if (response != null)
                        {
                            errors = 0;
                            this.DataRecievedEvent(response);
                        }
                        else
                        {
                            if (errors > 50)
                            {
                                Kill();
                            }

                            errors++;

                        }

                    }
                    catch (Exception)
                    {
                        // Any read exception ends the connection, and Kill clears the run flag so
                        // the loop exits.
                        Kill();

                    }

                }

            });

            // Set before the thread starts so an immediate read failure still produces a
            // disconnect report.
            connected = true;
            _recieveThread.Start();

            // The password is sent as the first line and no reply is awaited, so the connected
            // event below fires whether or not it is accepted.
            Send(password);

            if (_connectedEvent != null)
            {
                _connectedEvent.Invoke(true);
            }

            return true;
        }

        public Guid Id { get; set; }

        public string Password { get; set; }

        public void Dispose()
        {
            Kill();
        }
    }
}

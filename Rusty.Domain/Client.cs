/*
 * Owns one TCP connection and the table of outstanding requests that links callers to two worker
 * threads. Send only records a PendingRequest under a random id; the Sender thread polls that
 * table to write packets, and the Receiver thread matches replies by id, invokes callbacks and
 * removes finished entries. Connect tears down any earlier connection, opens the socket and starts
 * both workers, whose loops run while Running is true; Dispose clears Running and stops them. The
 * two lock objects guard the socket check and the table reference, while the table itself is a
 * concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using Rusty.Domain.Commands;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public class Client : IDisposable, IPooledConnection
    {
        /// <summary>
        /// Volatile because both worker loops read it on their own threads to decide when to stop.
        /// </summary>
        public volatile bool Running;
        private TcpClient _client;
        private NetworkStream _stream;
        private Receiver _receiver;
        private Sender _sender;
        private Random _random = new Random();

        public Guid Id { get; set; }

        public bool Connected
        {
            get
            {
                lock (locker)
                {
                    return _client != null && _client.Connected;
                }
            }
        }

        public object locker = new object();
        private object requestLock = new object();

        /// <summary>
        /// Makes up to six TryRemove attempts and stops early once an attempt yields no request.
        /// </summary>
        public void RemoveFromDictionary(int key)
        {
            bool result = false;
            for (int i = 0; i < 6 && !result; i++)
            {
                PendingRequest request = null;
                Requests.TryRemove(key, out request);
                result = request == null;
            }
        }

        private ConcurrentDictionary<int, PendingRequest> _requestsValue { get; set; }

        public ConcurrentDictionary<int, PendingRequest> Requests
        {
            get
            {
                lock (requestLock)
                {
                    return _requestsValue;
                }
            }
            set
            {
                lock (requestLock)
                {
                    _requestsValue = value;
                }
            }
        }

        /// <summary>
        /// Queues a command without writing it; the Sender thread picks it up from Requests. Both
        /// rand and rand+1 must be free because the Sender registers an echo END request under
        /// rand+1 after each command.
        /// </summary>
        public void Send(string command, Action<RconResponse> callback)
        {
            bool empty = false;
            int rand = 1;

            //Quick solution to ensure that last request has claimed its 2 ids before a new request is sent.
            while (!empty)
            {
                // Ids run from 1 to 49999, so for rand 49999 the pair checked is 49999 and 50000.
                rand = _random.Next(1, 50000);
                empty = !Requests.Any(x => x.Key == rand || x.Key == (rand + 1));
            }

            RawCommand c = new RawCommand(command);
            PendingRequest request = new PendingRequest(c, rand, callback);

            // Once stored here the entry becomes visible to the Sender's polling loop.
            Requests[rand] = request;
        }

        private void commandCallback(RconResponse response)
        {

        }

        private Action<RconResponse> _consoleCallback { get; set; }
        public Action<ErrorResponse> _errorInThread { get; set; }
        public Action<ErrorResponse> _fatalError { get; set; }
        public Action<bool> _connectedEvent { get; set; }

        /// <summary>
        /// The console and error callbacks are handed to the Receiver and Sender on Connect, while
        /// _fatalError is what CommunicationBase.Error invokes; connectedEvent may be null.
        /// </summary>
        public Client(Action<RconResponse> consoleCallback, Action<ErrorResponse> errorInThread, Action<ErrorResponse> fatalError, Action<bool> connectedEvent = null)
        {
            _fatalError = fatalError;
            _errorInThread = errorInThread;
            _consoleCallback = consoleCallback;
            _connectedEvent = connectedEvent;

            Requests = new ConcurrentDictionary<int, PendingRequest>();
            Id = Guid.NewGuid();
        }

        public string Host { get; set; }

        public int Port { get; set; }

        public string Password { get; set; }


        /// <summary>
        /// Returns false instead of throwing when the socket or either worker cannot be created;
        /// Host, Port and Password are updated only after everything succeeds.
        /// </summary>
        public bool Connect(string host, int port, string password)
        {
            // Stops the previous connection's socket and workers before new ones are created.
            Dispose();
            try
            {

                _client = new TcpClient(host, port);
                _stream = _client.GetStream();
                // Running must be true before the workers are built, because their constructors
                // start threads whose loops exit at once while it is false.
                Running = true;

                _receiver = new Receiver(this, _stream, _errorInThread, _consoleCallback, _connectedEvent);
                _sender = new Sender(this, _stream, _errorInThread, password);

                Host = host;
                Password = password;
                Port = port;
            }
            catch (Exception)
            {
                Dispose();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each step has its own try so a failure in one, such as a worker that was never created,
        /// does not skip the others.
        /// </summary>
        public void Dispose()
        {
            if (_client != null)
            {
                Running = false;
                try
                {
                    _client.Close();
                    _client = null;
                }
                catch
                {

                }
            }

            try
            {
                _sender._thread.Abort();
            }
            catch
            {

            }

            try
            {
                _receiver._thread.Abort();
            }
            catch
            {

            }
            Running = false;
        }
    }
}

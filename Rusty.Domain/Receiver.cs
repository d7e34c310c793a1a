/*
 * Background reader for one client connection. The thread started in the constructor reads one
 * size-prefixed packet at a time, parses it and routes it: console packets go straight to the
 * console callback, packets whose id is in the client's request table complete that request, and
 * all others are buffered as loose until a matching packet arrives. It removes completed entries
 * from the shared table that the Sender fills and reports problems through the client's
 * fatal-error callback. The loop ends once the client's Running flag goes false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Rusty.Domain.Packets;
using Rusty.Domain.Responses;

namespace Rusty.Domain
{
    public class Receiver : CommunicationBase
    {
        internal event EventHandler<DataReceivedEventArgs> DataReceived;

        private const int _readBufferSize = 4096;
        /// <summary>
        /// A size field counts the bytes after itself, so the smallest valid packet is id, type and
        /// terminator: 4 + 4 + 2 = 10 bytes.
        /// </summary>
        private const int _minimumMessageLength = RconPacket.RequestIdLength + RconPacket.TypeLength + RconPacket.TerminatorLength;
        /// <summary>
        /// Set the first time an auth reply is recognised; it changes how a lost connection is
        /// reported.
        /// </summary>
        private bool alreadyAuthed;
        private Action<RconResponse> _consoleOutput { get; set; }
        private Action<bool> _connectedEvent { get; set; }
        private NetworkStream _stream;
        /// <summary>
        /// Public so Client.Dispose can stop this thread.
        /// </summary>
        public Thread _thread;

        internal Receiver(Client client, NetworkStream stream, Action<ErrorResponse> error, Action<RconResponse> consoleOutput, Action<bool> connectedEvent = null)
        {
            _consoleOutput = consoleOutput;
            _client = client;
            _error = error;
            _connectedEvent = connectedEvent;

            _stream = stream;

            _thread = new Thread(Run);
            _thread.Start();
        }

        private void Run()
        {
            List<RconResponsePacket> loose = new List<RconResponsePacket>();
            int exceptionCount = 0;

            while (_client.Running)
            {

                try
                {
                    // Checked on every pass: without a connected-event hook a lost connection is
                    // always reported as an error, and with one it is reported as a false event
                    // until authentication has succeeded, then as an error.
                    if (!_client.Connected)
                    {
                        if (alreadyAuthed == false)
                        {
                            if (_connectedEvent != null)
                            {
                                _connectedEvent.Invoke(false);
                            }
                            else
                            {
                                Error("Lost connection to server");
                            }
                        }
                        else
                        {
                            Error("Lost connection to server");
                        }
                    }

                    // Blocks inside ReadFromSocket until all four size bytes arrive or the read
                    // gives up.
                    var sizeBytes = ReadFromSocket(RconPacket.PacketSizeLength);

                    int messageLength = BitConverter.ToInt32(sizeBytes, 0);
                    // A size below 10, for example 3, is rejected before any body is read and
                    // counts as a failed pass.
                    if (messageLength < _minimumMessageLength)
                    {
                        throw new Exception("Invalid packet length");
                    }
                    var dataBytes = ReadFromSocket(messageLength);

                    // The size prefix is put back in front because the packet parser expects it.
                    byte[] fullBuffer = sizeBytes.Concat(dataBytes).ToArray();

                    RconResponsePacket packet = new RconResponsePacket(fullBuffer);
                    bool isLoose = true;
                    // Offset 8 is the first byte of the type field, after the four-byte size and
                    // four-byte id.
                    ServerResponseType type = (ServerResponseType)packet.Bytes[8];

                    if (type == ServerResponseType.Console)
                    {
                        // The END echo is dropped; every other console packet is delivered on its
                        // own as a one-packet response.
                        if (!packet.IsEndResponsePacket)
                        {
                            List<RconResponsePacket> global = new List<RconResponsePacket>();
                            global.Add(packet);

                            if (_consoleOutput != null)
                            {
                                RconResponse response = new RconResponse(global, _client.Id, packet.RequestId);
                                _consoleOutput.Invoke(response);
                            }
                        }
                        isLoose = false;
                    }
                    else if (_client.Requests.ContainsKey(packet.RequestId))
                    {
                        PendingRequest request = _client.Requests[packet.RequestId];
                        request.State = RequestState.Done;
                        // The current packet joins this list only when the request has a callback;
                        // for the authentication request, which has none, the type check below
                        // sees just the earlier loose packets.
                        List<RconResponsePacket> matchingPackets = loose
                            .Where(x => x.RequestId == packet.RequestId && !x.IsEndResponsePacket)
                            .ToList();

                        if (request.Callback != null)
                        {
                            matchingPackets.Add(packet);
                            request.Callback(new RconResponse(matchingPackets.ToList(), _client.Id, packet.RequestId));
                        }

                        if (alreadyAuthed == false && _connectedEvent != null)
                        {
                            // Auth is recognised only when these packets are exactly a Value
                            // packet followed by an Auth packet, as RconResponse.GetResponseType
                            // decides.
                            ServerResponseType responseType = RconResponse.GetResponseType(matchingPackets);

                            if (responseType == ServerResponseType.Auth)
                            {
                                _connectedEvent.Invoke(true);
                                alreadyAuthed = true;
                            }
                        }

                        // Dropping consumed packets keeps them from being delivered again with a
                        // later reply.
                        for (int i = 0; i < matchingPackets.Count; i++)
                        {
                            loose.Remove(matchingPackets[i]);
                        }

                        // Frees the id so Send can reuse it and the Sender no longer sees the
                        // entry.
                        _client.RemoveFromDictionary(packet.RequestId);

                        isLoose = false;

                    }

                    if (isLoose == true)
                    {
                        loose.Add(packet);
                    }
                    // Any fully handled pass resets the failure streak.
                    exceptionCount = 0;
                }
                catch (Exception)
                {
                    // The first eleven consecutive failures are silent; from the twelfth on, each
                    // failure reports an error while the loop keeps running.
                    if (exceptionCount > 10)
                    {
                        Error("Please check that your details are correct and you do not have any software blocking access.");
                    }
                    exceptionCount++;
                }
            }
        }

        /// <summary>
        /// Returns exactly length bytes, gathered over as many reads as needed, each of at most
        /// 4096 bytes.
        /// </summary>
        private byte[] ReadFromSocket(int length)
        {
            if (length < 0)
            {
                throw new Exception("Invalid packet length");
            }

            var received = new MemoryStream();
            var buffer = new byte[Math.Min(length, _readBufferSize)];
            int errors = 0;

            while (received.Length < length)
            {
                // Waits 10 ms when nothing is buffered so the loop does not spin while waiting.
                if (!_stream.DataAvailable)
                {
                    Thread.Sleep(10);
                }
                try
                {
                    // After three zero-byte reads or read exceptions, in any mix, the next pass
                    // throws out of the whole read.
                    if (errors > 2)
                    {
                        throw new Exception("Connection lost");
                    }
                    
                    // Example: length 10000 is read as up to 4096, 4096 and then 1808 bytes.
                    int toRead = (int)Math.Min(buffer.Length, length - received.Length);
                    int count = _stream.Read(buffer, 0, toRead);
                    // Writing before the zero check does no harm, since a zero count appends
                    // nothing.
                    received.Write(buffer, 0, count);
                    if (count == 0)
                    {
                        errors++;
                    }
                }
                catch (Exception)
                {
                    if (errors > 2)
                    {
                        throw new Exception("Connection lost");
                    }

                    errors++;
                }
            }

            return received.ToArray();
        }
    }
}

/*
 * Keeps one client connection to a SignalR hub for a single user, passing each string message sent
 * under the "Target" name to MessageReceivedAction. InitializeSignalR builds the connection and
 * retries its start with backoff until it connects or the token is cancelled. When the connection
 * closes, its Closed handler marks the bridge disconnected, waits, and calls InitializeSignalR
 * again. _reconnectAttempt and the static _isFirstAttempt flag are shared by these paths: the
 * counter sets the backoff, and the flag limits repeated error logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HexagonUpdater.Models;
using Microsoft.AspNetCore.SignalR.Client;
using NLog;

namespace SignalRCore
{
    public class SignalRCoreBridge
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string Target = "Target";
        /// <summary>
        /// Static, so shared by all instances; InitializeSignalR sets it to true, and the first
        /// failure clears it, so only that first error is logged.
        /// </summary>
        private static bool _isFirstAttempt = true;

        private string _userId;
        private SignalRConfiguration _signalRConfiguration;

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            // ConnectionStageChangedAction fires only on a real change, so setting the same state
            // twice raises nothing.
            private set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;
                    ConnectionStageChangedAction?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// Fed to the backoff delay; the retry loop and the Closed handler both increment it, and
        /// only a successful connect resets it to zero.
        /// </summary>
        private int _reconnectAttempt;

        public Action<string> MessageReceivedAction { get; set; }
        public Action<bool> ConnectionStageChangedAction { get; set; }

        public async Task InitializeSignalR(SignalRConfiguration i_SignalRConfiguration, string i_UserId, CancellationToken i_Token)
        {
            _userId = i_UserId;
            _signalRConfiguration = i_SignalRConfiguration;

            var userIds = new List<string>
            {
                _userId
            };

            var didConnect = false;
            // Reset so the first failure of this new round is logged.
            _isFirstAttempt = true;

            try
            {
                // The list holds only the current user, so one connection is built each call.
                var connections = userIds.Select(userId => 
                    CreateHubConnection(_signalRConfiguration.SignalRUrl, userId, i_Token)).ToList();

                while (!didConnect && !i_Token.IsCancellationRequested)
                {
                    didConnect = await AttemptConnection(connections, i_Token);

                    if (!didConnect)
                    {
                        await RandomTimer.BackoffDelay(_reconnectAttempt, i_Token, 2000, 60000);
                        _reconnectAttempt++;
                    }
                }

                if (didConnect)
                {
                    Logger.Info("SignalR Connected");
                    _reconnectAttempt = 0;
                    IsConnected = true;
                }
            }
            catch (Exception e)
            {
                // Once the flag is cleared, a SocketException is not logged; any other exception
                // is.
                if (_isFirstAttempt || !(e is SocketException))
                {
                    Logger.Error(e, "SignalR connect cancelled");
                }

                _isFirstAttempt = false;
            }
        }

        private static async Task<bool> AttemptConnection(List<HubConnection> i_Connections, CancellationToken i_Token)
        {
            try
            {
                // If any connection fails to start, the whole attempt counts as failed.
                await Task.WhenAll(i_Connections.Select(conn => conn.StartAsync(i_Token)));
            }
            catch (Exception e)
            {
                if (_isFirstAttempt)
                {
                    Logger.Error(e);
                }
                _isFirstAttempt = false;
                return false;
            }

            return true;
        }
        public HubConnection CreateHubConnection(string i_HubEndpoint, string i_UserId, CancellationToken i_Token)
        {
            // A trailing slash is trimmed first, so an endpoint ending "hub/" with user "u1"
            // becomes "hub?user=u1".
            string urlString = i_HubEndpoint.TrimEnd('/') + "?user=" + i_UserId;

            HubConnection connection = new HubConnectionBuilder()
                .WithUrl(urlString)
                .Build();

            connection.On<string>(Target, i_Message =>
            {
                MessageReceivedAction?.Invoke(i_Message);
            });

            connection.Closed += async i_Ex =>
            {
                Logger.Error(i_Ex, "SignalR closing");

                IsConnected = false;

                await RandomTimer.BackoffDelay(_reconnectAttempt, i_Token, 2000, 60000);
                _reconnectAttempt++;

                // Builds a new connection instead of restarting this one.
                await InitializeSignalR(_signalRConfiguration, i_UserId, i_Token);
            };

            return connection;
        }
    }
}

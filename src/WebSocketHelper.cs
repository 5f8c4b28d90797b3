/*
 * Keeps one shared client WebSocket to the API's realtime endpoint and turns its JSON
 * notifications into calls on callbacks the host app stores through SetupWebSocket. OpenWebSocket
 * replaces a dead socket and a fresh cancellation source, connects with the signed-in user's
 * bearer token, then starts ListenWebSocket on a background task with that socket and token. The
 * listener reassembles fragmented frames into text, drops oversized or malformed bodies, and sends
 * each event type to its callback. Per-action upload callbacks live in a concurrent dictionary,
 * keyed by actionId. Bursts of variantDataUpdated events are counted and logged once through a 500
 * ms restartable timer. CloseWebSocket cancels the listener, closes the socket and tears down the
 * token source and timer.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;


namespace Finch
{
    public static class WebSocketHelper
    {
        /// <summary>
        /// Ten minutes in milliseconds, 600,000.
        /// </summary>
        public static readonly double ProcessingTimeout = TimeSpan.FromMinutes(10).TotalMilliseconds;
        /// <summary>
        /// The limit counts characters collected in the StringBuilder, not raw bytes. A message
        /// that reaches it is still read to its end, collecting no more, and is then dropped whole.
        /// </summary>
        private static readonly int maxWebSocketMessageSize = 100_000; // Cap the max message size. This is safer than trying to recover from an exception mid-stream.
        /// <summary>
        /// Guards every read and swap of _cancellationTokenSource, which OpenWebSocket,
        /// CloseWebSocket and the listener start-up touch from different tasks.
        /// </summary>
        private static readonly object _cancellationTokenLock = new object();
        /// <summary>
        /// Guards creation, restart and disposal of variantDataUpdatedTimer, which the listener and
        /// CloseWebSocket both reach.
        /// </summary>
        private static readonly object _timerLock = new object();
#nullable enable
        private static ClientWebSocket? _clientWebSocket = null;
        private static CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// Holds the actionId of each succeeded action, so that a started event arriving after its
        /// success does not report the variant as processing again.
        /// </summary>
        private static readonly HashSet<string> completedActions = new HashSet<string>();

        //we point at these so they can notify the client of events.
        private static Action<string, string>? _onResourceChangedCallback = null;
        private static Action<string>? _onVariantProcessingCallback= null;

        private static Action<string, bool>? _onVariantProcessedCallback = null;

        private static Action<string, string[]>? _onVariantDataUpdatedCallback = null;
        private static Action<string>? _onErrorCallback;
        /// <summary>
        /// Maps an actionId to the callback given to RegisterCallBack; an entry is removed on the
        /// action's success or failure event or by UnregisterCallback, not on its started event.
        /// </summary>
        private static ConcurrentDictionary<string, Action<string, JobStatus>>? uploadCallbacks = new();

#nullable disable

        /// <summary>
        /// JSON body of one realtime notification; Newtonsoft fills these public fields by matching
        /// the JSON property names.
        /// </summary>
        protected class Message
        {
            public string eventType;

            public string message;

            public string variantId;

            public string resourceType;
            public string resourceId;

            public string clientInstanceId;

            /// <summary>
            /// Passed unchanged to the variant-data-updated callback.
            /// </summary>
            public string[] paths;

            //actionID can be null
            public string actionId;

            public override string ToString()
            {
                return $"eventType = {eventType}\r\nmessage = {message}{this.resourceId}\r\nactionId = {this.actionId}";
            }
        }
        /// <summary>
        /// Every callback is later called with Invoke and no null check, so each must be non-null
        /// and stored before messages arrive, which this order guarantees.
        /// </summary>
        public static async Task SetupWebSocket(Action<string, string> onResourceChangedCallback, Action<string> onVariantProcessingCallback, Action<string, bool> onVariantProcessedCallback, Action<string, string[]> onVariantDataUpdatedCallback, Action <string> onErrorCallback)
        {
            _onResourceChangedCallback = onResourceChangedCallback;
            _onVariantProcessingCallback = onVariantProcessingCallback;
            _onVariantProcessedCallback = onVariantProcessedCallback;
            _onVariantDataUpdatedCallback = onVariantDataUpdatedCallback;
            _onErrorCallback = onErrorCallback;
            await OpenWebSocket();
        }


        /// <summary>
        /// Same as OpenWebSocket: an open or connecting socket is left as it is.
        /// </summary>
        public static async Task RefreshWebSocket()
        {
            await OpenWebSocket();
        }

        public static async Task OpenWebSocket()
        {
            if (_clientWebSocket != null)
            {
                // An aborted socket, or one the server began closing, cannot be reused, so it is
                // dropped here and replaced below.
                if (_clientWebSocket.State == WebSocketState.Aborted || _clientWebSocket.State == WebSocketState.CloseReceived)
                {
                    _clientWebSocket?.Dispose();
                    _clientWebSocket = null;
                }
            }

            if (_clientWebSocket == null || _clientWebSocket.State == WebSocketState.Closed || _clientWebSocket.State == WebSocketState.CloseSent || _clientWebSocket.State == WebSocketState.CloseReceived)
            {
                _clientWebSocket?.Dispose();
                // A new socket always gets a new cancellation source; cancelling the old one stops
                // any listener still running on the previous socket.
                _clientWebSocket = new ClientWebSocket();
                lock(_cancellationTokenLock)
                {
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = new CancellationTokenSource();
                }
            }

            LogHelper.Debug($"Websocket: {_clientWebSocket.State.ToString()}");

            // A fresh socket is in the None state, so it passes this test and is connected.
            if(_clientWebSocket.State != WebSocketState.Open && _clientWebSocket.State != WebSocketState.Connecting)
            {
                var user = await AuthHelper.GetAuthenticatedUserAsync();
                _clientWebSocket.Options.SetRequestHeader("Authorization", "Bearer " + user.AccessToken);
                try
                {
                    // Check if it has started connecting in the meantime:
                    if (_clientWebSocket.State == WebSocketState.Connecting) return;

                    await _clientWebSocket.ConnectAsync(new Uri($"wss://" + ConfigHelper.GetSetting("ApiBaseUrl")+ "/realtime"), CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // On failure the socket is disposed and nulled, so the next OpenWebSocket
                    // builds a new one.
                    LogHelper.WriteError($"Failed to connect to websockets {ex.Message}");
                    LogHelper.CaptureWarning($"WebSocket failed to connect {ex.Message}");
                    _clientWebSocket?.Dispose();
                    _clientWebSocket = null;
                }

                LogHelper.Debug($"Websocket: {_clientWebSocket?.State}");
                CancellationToken token;
                lock(_cancellationTokenLock)
                {
                     token = _cancellationTokenSource.Token;
                }
                // The listener keeps the socket instance and token captured here, so later
                // replacement of the static field does not affect it; after a failed connect it
                // gets null and ends at once.
                Task.Run(() => ListenWebSocket(_clientWebSocket, token));
            }
        }

        public static async Task CloseWebSocket()
        {
            await CloseWebSocket(_clientWebSocket);
        }

        /// <summary>
        /// Works on the passed instance but always clears the static field, so a following
        /// OpenWebSocket starts from a new socket.
        /// </summary>
        private static async Task CloseWebSocket(ClientWebSocket clientWebSocket)
        {
            if (clientWebSocket != null && clientWebSocket.State != WebSocketState.Closed)
            {
                LogHelper.Debug($"Websocket: closing");

                try
                {
                    //cancel the listening token
                    lock(_cancellationTokenLock)
                    {
                        if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                        {
                            _cancellationTokenSource.Cancel();
                        }
                    }

                    // let the listen terminate.
                    await Task.Delay(100);

                    // Only attempt close output if still open
                    if (clientWebSocket.State == WebSocketState.Open)
                    {
                        using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        // The 5 second limit turns a server that never answers into the
                        // OperationCanceledException caught below.
                        await clientWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", closeTimeout.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    LogHelper.Debug("Websocket close timeout");
                }
                catch (Exception ex)
                {
                    LogHelper.CaptureException(ex);
                    LogHelper.Debug($"Websocket exception while closing {ex.Message}");
                }
                finally
                {
                    LogHelper.Debug($"Websocket: {clientWebSocket?.State.ToString() ?? "null"}");
                    clientWebSocket?.Dispose();
                    _clientWebSocket = null;

                    lock (_cancellationTokenLock)
                    {
                        if (_cancellationTokenSource != null)
                        {
                            _cancellationTokenSource.Dispose();
                            _cancellationTokenSource = null;
                        }
                    }

                    lock (_timerLock)
                    {
                        if (variantDataUpdatedTimer != null)
                        {
                            variantDataUpdatedTimer.Elapsed -= VariantDataUpdatedTimer_Elapsed; // Unsubscribe safely
                            variantDataUpdatedTimer.Stop();
                            variantDataUpdatedTimer.Dispose();
                            variantDataUpdatedTimer = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs until the socket leaves Open, the token is cancelled, or the server sends a close
        /// frame; any exception ends it with a log and no rethrow.
        /// </summary>
        private static async Task ListenWebSocket(ClientWebSocket clientWebSocket, CancellationToken cancellationToken)
        {
            var buffer = new byte[5000];
            // UTF-8 GetMaxCharCount(n) is n + 1, so this array holds 5,004 chars, enough for one
            // full buffer plus up to 3 bytes left from a split character.
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length + 3)]; // + the bytes the decoder carries over
            // One decoder serves the whole connection; passing EndOfMessage as flush clears its
            // carried bytes at each message end, so no state crosses into the next message.
            var decoder = Encoding.UTF8.GetDecoder();
            var messageBuilder = new StringBuilder();

            //if the variants are being updated in rapid succession we collect the notificationsn into a counter then log it when it settles
            lock (_timerLock)
            {
                if (variantDataUpdatedTimer == null)
                {
                    // AutoReset false makes it fire once, 500 ms after the last restart; for
                    // example 30 updates 100 ms apart give one log line with count 30, about 500
                    // ms after the final one.
                    variantDataUpdatedTimer = new Timer(500) { AutoReset = false };
                    variantDataUpdatedTimer.Elapsed += VariantDataUpdatedTimer_Elapsed;
                }
            }


            try
             {
                 while (clientWebSocket != null && clientWebSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested) // Use the cancellationToken
                 {
                    messageBuilder.Clear();
                    WebSocketReceiveResult receiveResult;

                    // Loop to handle message fragmentation
                    do
                    {
                        // The decoder keeps a multi-byte UTF-8 character split across two fragments
                        // until its last bytes arrive.
                        receiveResult = await clientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                        var charCount = decoder.GetChars(buffer, 0, receiveResult.Count, chars, 0, receiveResult.EndOfMessage);
                        // The check comes before appending, so the text can exceed the limit by up
                        // to one chunk of 5,004 chars; a length of 99,999 plus a full chunk gives
                        // 105,003, which the test below still drops.
                        if (messageBuilder.Length < maxWebSocketMessageSize) messageBuilder.Append(chars, 0, charCount);

                    } while (!receiveResult.EndOfMessage);

                    // Check if it is a close message.
                    if (receiveResult.MessageType == WebSocketMessageType.Close)
                    {
                        LogHelper.Debug($"Websocket: Close message received from server");
                        try
                             {
                                // Acknowledge the close message
                                await clientWebSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None); // Use a new CancellationToken
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Debug($"Websocket: Exception during CloseOutputAsync: {ex.Message}");
                            }
                        // After acknowledging, the socket is no longer Open; the next
                        // OpenWebSocket call replaces it.
                        return;
                    }

                    // An oversized message is skipped and the loop goes on to the next one.
                    if (messageBuilder.Length >= maxWebSocketMessageSize)
                    {
                        LogHelper.Debug($"WebSocket Message larger than{maxWebSocketMessageSize} bytes ignored");
                    } else
                    {
                        //encapsulate in message class
                        Message message;
                        // A body that parses to null, or has no eventType, goes to the ERROR log
                        // below instead of a callback.
                        try { message = JsonConvert.DeserializeObject<Message>(messageBuilder.ToString()); }
                        catch (JsonException) { message = null; } // a malformed message is reported below and skipped
                        if (message != null && message.eventType != null)
                        {

                            // Only this client's started events are reported; the upload callback
                            // stays registered, since the final result is still to come.
                            if (message.eventType == "variantActionProcessingStarted" && message.clientInstanceId == SyncHelper.ClientInstanceId)
                            {
                                LogHelper.Info($"Message: variantActionProcessingStarted action:{message.actionId}");
                                // A null actionId has no upload callback.
                                if (message.actionId != null && uploadCallbacks.TryGetValue(message.actionId, out var callback))
                                {
                                    callback?.Invoke(message.actionId, JobStatus.InProgress);
                                }

                                // If success for this action arrived first, the processing
                                // callback is skipped so the variant is not shown as busy again.
                                if(!WebSocketHelper.completedActions.Contains(message.actionId))
                                {
                                     _onVariantProcessingCallback.Invoke( message.variantId);
                                }
                            }
                            else if (message.eventType == "variantActionProcessingSucceeded")
                            {
                                LogHelper.Debug($"Message: variantActionProcessingCompleted action:{message.actionId} variant{message.variantId} clientInstance {SyncHelper.ClientInstanceId}");
                                // Recorded before the callbacks, and for any client instance; the
                                // bool passed on tells whether the action was this client's.
                                completedActions.Add(message.actionId);
                                 _onVariantProcessedCallback.Invoke(message.variantId, message.clientInstanceId == SyncHelper.ClientInstanceId);
                                if (message.actionId != null && uploadCallbacks.TryGetValue(message.actionId, out var callback))
                                {
                                    callback?.Invoke(message.actionId, JobStatus.Completed);
                                    uploadCallbacks.TryRemove(message.actionId, out var _);
                                }
                            }
                            else if (message.eventType == "variantActionProcessingFailed" && message.clientInstanceId == SyncHelper.ClientInstanceId)
                            {

                                LogHelper.Info($"Message: variantActionProcessingFailed action:{message.actionId}");
                                _onErrorCallback.Invoke($"Compute failed action:{message.actionId} message:{message.message}");
                                 if (message.actionId != null && uploadCallbacks.TryGetValue(message.actionId, out var callback))
                                {
                                    callback?.Invoke(message.actionId, JobStatus.Failed);
                                    uploadCallbacks.TryRemove(message.actionId, out var _);
                                }
                            }
                            else if (message.eventType == "resourceChanged")
                            {
                                LogHelper.Debug("Message: resourceChanged");
                                 _onResourceChangedCallback.Invoke(message.resourceType, message.resourceId);
                            }
                            else if (message.eventType == "variantDataUpdated")
                            {
                                // Only the logging is debounced: the counter and timer restart
                                // feed the burst log, while the callback below still runs for
                                // every message.
                                Interlocked.Increment(ref variantDataUpdatedCount);
                                lock(_timerLock)
                                {
                                        variantDataUpdatedTimer?.Stop();
                                        variantDataUpdatedTimer?.Start();
                                }
                                _onVariantDataUpdatedCallback.Invoke(message.variantId, message.paths);
                            }
                        }
                        else
                        {
                            // Logs the receive result, not the body, so the text of the dropped
                            // message is not written.
                            LogHelper.Info($"Websocket: ERROR {receiveResult}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LogHelper.Debug($"Websocket: Listening cancelled");
            }
            catch (WebSocketException webSocketEx)
            {
                LogHelper.Debug($"WebSocketException: ERROR {webSocketEx.Message}");
            }
            catch (Exception ex)
            {
                LogHelper.CaptureException(ex);
                LogHelper.Debug($"ListenWebSocket: ERROR {ex.Message}");
            }
            finally
            {
                LogHelper.Debug($"Websocket: NOT LISTENING");
                buffer = null;
                messageBuilder = null;
            }
        }

        //debug the noisy stream.
        private static Timer variantDataUpdatedTimer;
        private static int variantDataUpdatedCount = 0;
        /// <summary>
        /// Runs on a timer thread and logs the burst count, read and reset in one step.
        /// </summary>
        private static void VariantDataUpdatedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // An increment landing just after the exchange is kept for the next burst's count
            // rather than lost.
            var count = Interlocked.Exchange(ref variantDataUpdatedCount, 0);
            LogHelper.Debug($"Message: variantDataUpdated {count} time(s)");
        }

        /// <summary>
        /// TryAdd keeps the first callback when an actionID is already registered;
        /// ConcurrentDictionary throws on a null key.
        /// </summary>
        internal static void RegisterCallBack(string actionID, Action<string, JobStatus> variantDataUploaded)
        {
             uploadCallbacks.TryAdd(actionID, variantDataUploaded);
        }
        internal static void UnregisterCallback(string actionID)
        {
            // A null or empty id is skipped, so the dictionary is never asked to remove a null
            // key.
            if (!string.IsNullOrEmpty(actionID))
            {
                uploadCallbacks.TryRemove(actionID, out var _);
                LogHelper.Debug($"Unregistered callback for actionID: {actionID}");
            }
        }
        public enum JobStatus
        {
            InProgress,
            // The mass upload's name for InProgress: the action has started, its result is awaited.
            Waiting = InProgress,
            /// <summary>
            /// Follows Waiting, which equals InProgress (0), so Completed is 1 and Failed is 2.
            /// </summary>
            Completed,
            Failed
        }
    }
}

/*
 * Drives a serial-connected card terminal through a one-at-a-time command queue and mirrors each
 * step to a backend API. Jobs polled from the API in getPaymentJobs become sale or refund
 * commands. addToQueue and executeNext run these commands with currentOperation as the single
 * command in flight. Port_onData and Port_onFail route terminal replies to that command, or to
 * currentOperationAbortRequest when an abort is pending, which takes precedence. Backend updates
 * go through apiRequestQueue, drained one request at a time by executeNextApiRequest under
 * apiRequestLock. startTerminal must run first: polling begins only after a terminal test and
 * reset.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using SolneNix.Log;
using SolneNix.StatusMonitor;
using SolneNix.VerifoneTerminalOperations;

namespace SolneNix
{
    public class VerifoneTerminal : ICardTerminal
    {
        /// <summary>
        /// Copied from the config in the constructor; sent in every payment job update and returned
        /// by getId.
        /// </summary>
        public string TerminalId;

        /// <summary>
        /// Opened in the constructor and closed by stopTerminal; its onData and onFail events drive
        /// everything that happens after a command is written.
        /// </summary>
        private TerminalSerialPort port;

        private Config config;

        private SystemConfig sysConfig;
        
        /// <summary>
        /// Commands waiting for the terminal; executeNext dequeues only when currentOperation is
        /// null, so commands run strictly one after another.
        /// </summary>
        private Queue<TerminalSerialCommand> operationQueue = new Queue<TerminalSerialCommand>();

        /// <summary>
        /// The command now on the wire; null means the terminal is free. Cleared by
        /// currentOperationFinished or by the timeout handlers, each of which then calls
        /// executeNext.
        /// </summary>
        private TerminalSerialCommand currentOperation;

        /// <summary>
        /// While set, incoming data and failures go to this abort instead of currentOperation; it
        /// is set back to null once the abort gets a response or gives up.
        /// </summary>
        private TerminalAbort currentOperationAbortRequest;

        /// <summary>
        /// retryCount is incremented before the check, so counting from zero (as Port_onData resets
        /// it) the first and second failures are retried and the third gives up.
        /// </summary>
        private const int COMMAND_RETRY_COUNT = 3;

        /// <summary>
        /// One request is in flight at a time: currentApiRequest holds it, and apiRequestLock
        /// guards it and the dequeue decision because completions arrive on task continuations.
        /// </summary>
        private ConcurrentQueue<ApiRequest> apiRequestQueue = new ConcurrentQueue<ApiRequest>();
        private readonly object apiRequestLock = new object();
        private ApiRequest currentApiRequest;

        private ApiConnection apiConnection;

        /// <summary>
        /// Null until the first job poll, so the first poll is not delayed.
        /// </summary>
        private DateTime? lastGetJobsRequestTime;

        /// <summary>
        /// Payment ids whose sale finished with completion data, kept as a sliding window of the
        /// newest alreadyPaidHistorySize entries; startTransaction checks it to log a repeat
        /// payment.
        /// </summary>
        private List<int> alreadyPaid = new List<int>();

        private int alreadyPaidHistorySize = 20;

        /// <summary>
        /// Overwritten from sysConfig.NewTransactionFetchInterval in startTerminal; getPaymentJobs
        /// subtracts whole elapsed seconds from it to get the delay before the next poll.
        /// </summary>
        private int MIN_DELAY_BETWEEN_NEW_TRANSCTION_REQUESTS = 2000;
        /// <summary>
        /// Counts empty job polls modulo 10; a status check is sent when it is 0, so on the first
        /// empty poll and then every tenth.
        /// </summary>
        private int statusUpdateCounter;

        /// <summary>
        /// Consecutive failed or timed-out status tests; reaching SERIAL_FAILS_UNTIL_DISCONNECTED
        /// sets serialIsDisconnected, and a successful test resets both.
        /// </summary>
        private long serialFailCounter;

        private readonly long SERIAL_FAILS_UNTIL_DISCONNECTED = 2;

        private bool serialIsDisconnected;

        public event System.EventHandler onStartTransaction;

        public event System.EventHandler onFinishTransaction;

        public event System.EventHandler onTransactionUpdate;

        public event System.EventHandler onTransactionFinish;

        public event System.EventHandler onError;

        public event System.EventHandler onIdleState;

        public event System.EventHandler onTerminalReady;

        /// <summary>
        /// Set by startTerminal and cleared by stopTerminal; the job polling loop and the startup
        /// retry loop stop at their next check when it is false.
        /// </summary>
        bool started = false;

        public VerifoneTerminal(ApiConnection api, Config config, SystemConfig sysConfig, IStatusMonitor statusMonitor)
        {
            // The port is opened before the data and fail handlers are attached; nothing is sent
            // until startTerminal queues the first test.
            port = new TerminalSerialPort(config);
            port.open();

            port.onData += Port_onData;
            port.onFail += Port_onFail;

            apiConnection = api;

            TerminalId = config.TerminalId;
            this.config = config;
            this.sysConfig = sysConfig;
        }

        /// <summary>
        /// Handles a failed exchange for the pending abort if there is one, otherwise for
        /// currentOperation. Within the retry budget it resends the whole command after a terminal
        /// reject or communication error, and otherwise writes a bare NAK byte so the terminal
        /// repeats. Once the budget is spent, a failed abort is dropped. A failed command may first
        /// post its failure response to the backend. It then finishes as unsuccessful, which starts
        /// the next queued command.
        /// </summary>
        private void Port_onFail(object sender, EventArgs e)
        {
            // The cast assumes the port raises this event with OnFail args.
            OnFail args = (OnFail) e;

            var operation = currentOperation;

            // An abort in flight takes precedence, so its own retry count is the one spent.
            if (currentOperationAbortRequest != null)
            {
                operation = currentOperationAbortRequest;
            }

            if (operation != null)
            {
                Logger.warning("onFail: " + args.communicationError + " " + args.terminalReject + " Operation: " + operation.ToString(), operation);

                operation.retryCount++;
                if (operation.retryCount < COMMAND_RETRY_COUNT)
                {
                    Logger.warning("Operation " + operation.GetType()?.ToString() + " could not communicate with the payment terminal. Retrying.", operation);
                
                    if (args.terminalReject || args.communicationError)
                    {
                        executeCommand(operation);
                    }
                    else
                    {
                        port.write(new byte[] { Bytes.NAK });
                    }
                }
                else
                {
                    // Giving up on an abort leaves currentOperation running; it still waits for
                    // its own data or timeout.
                    if (currentOperationAbortRequest != null)
                    {
                        currentOperationAbortRequest = null;
                    }
                    else
                    {
                        // updateBackend on the command's failure response decides whether the
                        // backend hears about the failure at all.
                        if (currentOperation.getOperationFailedResponse() != null)
                        {
                            if (currentOperation.getOperationFailedResponse().updateBackend)
                            {
                                ApiUpdatePaymentJobArgs updateArgs = ApiUpdatePaymentJobArgs.FromTerminalCommandResponse(TerminalId, currentOperation.paymentDatabaseId, currentOperation.getOperationFailedResponse());

                                ApiUpdatePaymentJob apiRequest = new ApiUpdatePaymentJob(config.Key, updateArgs);
                                apiRequestQueue.Enqueue(apiRequest);
                                executeNextApiRequest();
                            }
                        }

                        if (currentOperation.GetType() == typeof(TerminalNewTransaction))
                        {
                            Logger.info("Transaction was terminated before completion", currentOperation);
                        }

                        currentOperationFinished(false);
                    }
                }
            }
        }

        /// <summary>
        /// Passes each packet to the pending abort if there is one, otherwise to currentOperation.
        /// It writes any reply bytes the command returns back to the port. Sale and refund
        /// responses become backend job updates. A null response from handleResponseData means the
        /// packet needs no action yet.
        /// </summary>
        private void Port_onData(object sender, EventArgs e)
        {
            OnData args = (OnData) e;
            
            // While aborting, data belongs to the abort; once it answers, the abort is cleared
            // and, if that response is finished, currentOperation ends as failed.
            if (currentOperationAbortRequest != null)
            {
                var cmdResponse = currentOperationAbortRequest.handleResponseData(args.data);
                if (cmdResponse != null)
                {
                    if (cmdResponse.replyData != null)
                    {
                        port.write(cmdResponse.replyData);
                    }
                    currentOperationAbortRequest = null;
                    if (cmdResponse.finished && currentOperation != null)
                    {
                        currentOperationFinished(false);
                    }
                }
            }
            else if (currentOperation != null) 
            {
                // Any data from the terminal shows the link works, so this command's retry budget
                // starts over.
                currentOperation.retryCount = 0;

                var cmdResponse = currentOperation.handleResponseData(args.data);

                if (cmdResponse != null)
                {
                    if (cmdResponse.replyData != null)
                    {
                        port.write(cmdResponse.replyData);
                    }
                    // The history entry shows the completion if present, otherwise the phase,
                    // otherwise an empty status.
                    string history_entry_status = "";
                    if (cmdResponse.transactionCompletion != null)
                    {
                        history_entry_status = cmdResponse.transactionCompletion.ToString();
                    }
                    else if(cmdResponse.transactionPhase != null)
                    {
                        history_entry_status = cmdResponse.transactionPhase.ToString();
                    }

                    Logger.addHistoryEntry(new SerialDataHistoryLogEntry(currentOperation != null ? currentOperation.GetType().ToString() : "", args.data, history_entry_status, SerialDataHistoryLogEntry.DataDirection.TerminalToController), currentOperation);

                    if (currentOperation.GetType() == typeof(TerminalNewTransaction))
                    {
                        // Starts from the generic mapping of the response and adds the terminal's
                        // transaction id whenever the command has learned one.
                        ApiUpdatePaymentJobArgs apiUpdateArgs = ApiUpdatePaymentJobArgs.FromTerminalCommandResponse(TerminalId, currentOperation.paymentDatabaseId, cmdResponse);
                        if (((TerminalNewTransaction) currentOperation).getTerminalTransactionId().Length > 0)
                        {
                            apiUpdateArgs.terminal_transaction_id = ((TerminalNewTransaction) currentOperation).getTerminalTransactionId();

                        }
                        // From here on, further data goes to the abort, not to the sale, until the
                        // abort answers.
                        if (cmdResponse.sendAbort)
                        {
                            currentOperationAbortRequest = new TerminalAbort(false);
                            executeCommand(currentOperationAbortRequest);
                        }

                        if (cmdResponse.finished)
                        {
                            // Only a finished response with completion data carries receipts, card
                            // type and timestamp; its TransactionID replaces the id set above.
                            if (cmdResponse.transactionCompletion != null)
                            {
                                apiUpdateArgs.payee_receipt = cmdResponse.transactionCompletion.PayeeReceipt;
                                apiUpdateArgs.payer_receipt = cmdResponse.transactionCompletion.PayerReceipt;
                                apiUpdateArgs.card_type = cmdResponse.transactionCompletion.PaymentMethod.ToString();
                                apiUpdateArgs.timestamp = cmdResponse.transactionCompletion.DateAndTime;
                                apiUpdateArgs.terminal_transaction_id = cmdResponse.transactionCompletion.TransactionID.ToString();
                                alreadyPaid.Add(currentOperation.paymentDatabaseId);

                                // With a size of 20, adding a 21st id drops the oldest at index 0,
                                // so the window keeps the newest 20.
                                if (alreadyPaid.Count > alreadyPaidHistorySize)
                                {
                                    alreadyPaid.RemoveAt(0);
                                }

                                Logger.debug(String.Join(",", alreadyPaid));
                            }

                            Logger.info("Transaction was completed successfully", currentOperation);
                        }

                        // Updates are sent only on a state change or at the end; the final one is
                        // marked critical so executeNextApiRequest requeues it on failure.
                        if (cmdResponse.transactionState != Globals.TransactionBackendStatusCodes.NoChange || cmdResponse.finished)
                        {
                            ApiUpdatePaymentJob apiRequest = new ApiUpdatePaymentJob(config.Key, apiUpdateArgs);
                            if (cmdResponse.finished)
                            {
                                apiRequest.isCritical = true;
                            }
                            apiRequestQueue.Enqueue(apiRequest);
                            executeNextApiRequest();
                        }
                    }
                    else if (currentOperation.GetType() == typeof(TerminalRefund))
                    {
                        // Same pattern as the sale branch, but fills the refund receipt and id
                        // fields and leaves the paid-id window alone.
                        ApiUpdatePaymentJobArgs apiUpdateArgs = ApiUpdatePaymentJobArgs.FromTerminalCommandResponse(TerminalId, currentOperation.paymentDatabaseId, cmdResponse);

                        if (cmdResponse.sendAbort)
                        {
                            currentOperationAbortRequest = new TerminalAbort(false);
                            executeCommand(currentOperationAbortRequest);
                        }

                        if (cmdResponse.finished)
                        {
                            if (cmdResponse.transactionCompletion != null)
                            {
                                apiUpdateArgs.refund_payee_receipt = cmdResponse.transactionCompletion.PayeeReceipt;
                                apiUpdateArgs.refund_payer_receipt = cmdResponse.transactionCompletion.PayerReceipt;
                                apiUpdateArgs.refund_terminal_transaction_id = cmdResponse.transactionCompletion.TransactionID.ToString();
                            }

                            Logger.info("Refunding was completed successfully", currentOperation);
                        }

                        if (cmdResponse.transactionState != Globals.TransactionBackendStatusCodes.NoChange || cmdResponse.finished)
                        {
                            ApiUpdatePaymentJob apiRequest = new ApiUpdatePaymentJob(config.Key, apiUpdateArgs);
                            if (cmdResponse.finished)
                            {
                                apiRequest.isCritical = true;
                            }
                            apiRequestQueue.Enqueue(apiRequest);
                            executeNextApiRequest();
                        }
                    }

                    // Any finished response ends the command with its own success flag, whatever
                    // the command type, including tests and display text.
                    if (cmdResponse.finished)
                    {
                        currentOperationFinished(cmdResponse.successful);
                    }
                }
            }
        }

        /// <summary>
        /// Logs the outcome, reports it to the command through finished, clears currentOperation
        /// and starts the next queued command. It dereferences currentOperation, and each caller
        /// here reaches it with a command in flight.
        /// </summary>
        private void currentOperationFinished(bool finishedSuccessfully)
        {
            if (finishedSuccessfully)
            {
                Logger.info("Command " + currentOperation.GetType().Name + " completed. " + operationQueue.Count + " command(s) in queue.", currentOperation);
            }
            else
            {
                Logger.error("Command " + currentOperation.GetType().Name + " failed.", currentOperation);
            }
            
            // finished runs before currentOperation is cleared, so a handler that calls addToQueue
            // only enqueues, and the executeNext call below starts that command.
            currentOperation.finished(finishedSuccessfully);

            currentOperation = null;
            executeNext();
        }

        /// <summary>
        /// Queues a sale for amount in minor units; getPaymentJobs turns a backend 12.34 into 1234.
        /// A recently paid id is only logged, and the command is still queued.
        /// </summary>
        public void startTransaction(long amount, int paymentDatabaseId)
        {
            if (alreadyPaid.Contains(paymentDatabaseId))
            {
                Logger.error("Processing already paid transaction " + paymentDatabaseId);
            }

            TerminalNewTransaction command = new TerminalNewTransaction(amount, "", DateTime.Now, paymentDatabaseId);
            command.startTimeout = 30000; // 30 seconds
            command.timeout = 120000; // 120 seconds

            // On timeout the failure response goes to the backend, and currentOperation is cleared
            // directly, so the command's finished is not called.
            command.onTimeout += (object sender, EventArgs e) =>
            {
                Logger.warning(currentOperation.GetType()?.ToString() + " operation timed out.", currentOperation);
                ApiUpdatePaymentJobArgs args = ApiUpdatePaymentJobArgs.FromTerminalCommandResponse(TerminalId, currentOperation.paymentDatabaseId, currentOperation.getOperationFailedResponse());
                ApiUpdatePaymentJob apiRequest = new ApiUpdatePaymentJob(config.Key, args);
                apiRequestQueue.Enqueue(apiRequest);
                executeNextApiRequest();
                currentOperation = null;
                executeNext();
            };

            addToQueue(command);
        }

        /// <summary>
        /// Queues a display text command; on timeout it is dropped and the queue moves on with no
        /// backend update.
        /// </summary>
        public void setDisplayText()
        {
            TerminalDisplayText command = new TerminalDisplayText();
            command.startTimeout = 10000; // 10 seconds timeout

            command.onTimeout += (object sender, EventArgs e) =>
            {
                currentOperation = null;
                executeNext();
            };

            addToQueue(command);
        }

        /// <summary>
        /// Queues a refund of an earlier terminal transaction, identified by its terminal id and
        /// timestamp; timeouts are handled as in startTransaction.
        /// </summary>
        public void startRefund(long amount, int paymentDatabaseId, string paymentTerminalId, DateTime paymentTerminalTimestamp, bool isReversal)
        {
            TerminalRefund command = new TerminalRefund(amount, paymentTerminalId, paymentTerminalTimestamp, paymentDatabaseId);
            command.startTimeout = 30000; // 30 seconds
            command.timeout = 120000; // 120 seconds
            command.onTimeout += (object sender, EventArgs e) =>
            {
                Logger.warning(currentOperation.GetType()?.ToString() + " operation timed out.", currentOperation);
                ApiUpdatePaymentJobArgs args = ApiUpdatePaymentJobArgs.FromTerminalCommandResponse(TerminalId, currentOperation.paymentDatabaseId, currentOperation.getOperationFailedResponse());
                ApiUpdatePaymentJob apiRequest = new ApiUpdatePaymentJob(config.Key, args);
                apiRequestQueue.Enqueue(apiRequest);
                executeNextApiRequest();
                currentOperation = null;
                executeNext();
            };

            addToQueue(command);
        }

        /// <summary>
        /// Starts the next queued command if the terminal is free. When nothing is running, it
        /// first stores and clears the log history so the next command's log starts fresh. An empty
        /// queue raises onIdleState, checked on queue count alone, so it can fire while a command
        /// still runs. A newly started command also gets its backend abort polling.
        /// </summary>
        private void executeNext()
        {
            if (currentOperation == null)
            {
                Logger.storeAndClearHistory(true);
            }

            if (operationQueue.Count == 0)
            {
                onIdleState?.Invoke(this, null);
            }

            if (currentOperation == null && operationQueue.Count > 0)
            {
                Logger.debug("==Queue content==");
                foreach (var op in operationQueue)
                {
                    Logger.debug(op.GetType()?.ToString() + " " + op.ToString());
                }
                Logger.debug("==End of queue content==");
                currentOperation = operationQueue.Dequeue();
                Logger.debug("Executing command " + currentOperation.GetType()?.ToString(), currentOperation);
                executeCommand(currentOperation);

                getBackendUpdatesForCurrentOperation();
            }
        }

        /// <summary>
        /// Sends one queued API request if none is in flight, and calls itself from the completion
        /// so the queue drains in order. A failed critical request goes to the back of the queue
        /// and is retried with a delay of 3000. Requests queued behind it are sent first, and a
        /// failed non-critical request is dropped.
        /// </summary>
        private void executeNextApiRequest(int delay = 0)
        {
            lock (apiRequestLock)
            {
                if (currentApiRequest == null && apiRequestQueue.Count > 0)
                {
                    // Under the lock the Count check and TryDequeue act as one step, so two
                    // callers cannot both start a request.
                    apiRequestQueue.TryDequeue(out currentApiRequest);
                    Logger.debug("Executing API request " + currentApiRequest.GetType()?.ToString(), currentApiRequest);
                    Logger.addHistoryEntry(new ApiCommandHistoryLogEntry(currentOperation != null ? currentOperation.GetType().ToString() : "", currentApiRequest.toJSON(), ApiCommandHistoryLogEntry.DataDirection.ControllerToApi), currentOperation);

                    apiConnection.sendRequestDelayed(currentApiRequest, delay).ContinueWith((arg) =>
                    {
                        lock (apiRequestLock)
                        {
                            // dontLog hides only the response entry; the request itself was
                            // already logged above.
                            if (!currentApiRequest.dontLog)
                            {
                                Logger.addHistoryEntry(new ApiCommandHistoryLogEntry(currentOperation != null ? currentOperation.GetType().ToString() : "",
                                arg.Result.jsonContent, ApiCommandHistoryLogEntry.DataDirection.ApiToController), currentOperation);
                            }

                            if (!arg.Result.success && currentApiRequest.isCritical)
                            {
                                apiRequestQueue.Enqueue(currentApiRequest);
                                currentApiRequest = null;
                                executeNextApiRequest(3000);
                            }
                            else
                            {
                                currentApiRequest = null;
                                executeNextApiRequest();
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Serializes a command, records it in the serial history and log, and writes it to the
        /// port. It leaves currentOperation unchanged, so it also serves resends and aborts sent
        /// beside the current command.
        /// </summary>
        private void executeCommand(TerminalSerialCommand serialCommand)
        {
            byte[] data = serialCommand.toSerial();
            Logger.addHistoryEntry(new SerialDataHistoryLogEntry(serialCommand.GetType().ToString(), data, serialCommand.ToString(), SerialDataHistoryLogEntry.DataDirection.ControllerToTerminal), currentOperation);
            Logger.info(serialCommand.ToString(), serialCommand);

            port.write(data);
        }

        /// <summary>
        /// Entry point for every command; it runs at once if the terminal is free, otherwise when
        /// earlier commands finish.
        /// </summary>
        public void addToQueue(TerminalSerialCommand command)
        {
            operationQueue.Enqueue(command);
            Logger.info("Added " + command.GetType()?.ToString() + " to command queue. " + operationQueue.Count + " command(s) in queue.", command);
            executeNext();
        }

        /// <summary>
        /// For a sale with a positive database id, asks the API for the job's status. It calls
        /// itself from the continuation, looping until currentOperation is null or no longer such a
        /// sale. If the backend reports Aborted for the same payment id and the command has not
        /// recorded that status yet, it records it and sends an abort, so each backend abort is
        /// acted on once.
        /// </summary>
        public void getBackendUpdatesForCurrentOperation()
        {
            if (currentOperation != null)
            {
                if (currentOperation.GetType() == typeof(TerminalNewTransaction) && currentOperation.paymentDatabaseId > 0)
                {
                    apiConnection.requestPaymentJobUpdates(currentOperation.paymentDatabaseId, 1000).ContinueWith((arg) =>
                    {
                        if (arg.Result.success)
                        {
                            JToken parsedJsonContent = JToken.Parse(arg.Result.jsonContent);
                            int status = (int)parsedJsonContent["card_payment_status"];
                            int terminalStatus = (int)parsedJsonContent["terminal_status"];
                            int paymentId = (int)parsedJsonContent["database_id"];
                            if (status == (int)Globals.Status.Aborted && status != ((TerminalNewTransaction)currentOperation).BackendStatus && currentOperation.paymentDatabaseId == paymentId)
                            {
                                Logger.info("API requested about on current operation");
                                ((TerminalNewTransaction)currentOperation).BackendStatus = status;
                                currentOperationAbortRequest = new TerminalAbort();
                                executeCommand(currentOperationAbortRequest);
                            }
                        }

                        getBackendUpdatesForCurrentOperation();
                    });
                }
            }
        }

        /// <summary>
        /// Skipped while commands wait in the queue. Otherwise it queues a TerminalTest. Success
        /// resets the fail count, clears a reported disconnect and posts a controller status update
        /// without response logging. A failure or timeout counts toward the disconnect threshold.
        /// </summary>
        public void sendTerminalStatusToBackend()
        {
            if (operationQueue.Count > 0)
            {
                return;
            }

            TerminalTest testCmd = new TerminalTest();

            testCmd.startTimeout = 10000; // 10 seconds
            testCmd.timeout = 10000;
            testCmd.onTimeout += (object sender, EventArgs e) =>
            {
                Logger.debug(currentOperation.GetType()?.ToString() + " operation timed out.", testCmd);
                currentOperation = null;
                executeNext();
                // With a threshold of 2, a second consecutive timeout or failure marks the link
                // disconnected.
                serialFailCounter++;
                testSerialDisconnect();
            };

            testCmd.onFinished += (object sender, EventArgs e) =>
            {
                TerminalSerialCommand.OnFinished args = (TerminalSerialCommand.OnFinished)e;

                if (args.success)
                {
                    // The reconnect message is logged only if the link had been marked
                    // disconnected.
                    if (serialFailCounter >= SERIAL_FAILS_UNTIL_DISCONNECTED && serialIsDisconnected)
                    {
                        Logger.info("Serial port reconnected");
                        serialIsDisconnected = false;
                    }

                    serialFailCounter = 0;

                    var updateControllerStatus = new ApiUpdateControllerStatus(config.Key, new ApiUpdateControllerStatusArgs() {
                        terminal = TerminalId, printer_connected = false, terminal_connected = args.success});
                    updateControllerStatus.dontLog = true;
                    apiRequestQueue.Enqueue(updateControllerStatus);
                    executeNextApiRequest();
                }
                else
                {
                    serialFailCounter++;
                    testSerialDisconnect();
                }
            };

            addToQueue(testCmd);
        }

        /// <summary>
        /// Sets the disconnected flag once when the fail count reaches the threshold; later
        /// failures stay silent until a successful test clears it. getTerminalConnectedStatus
        /// reports this flag.
        /// </summary>
        private void testSerialDisconnect()
        {
            if (serialFailCounter >= SERIAL_FAILS_UNTIL_DISCONNECTED && !serialIsDisconnected)
            {
                Logger.warning("Unable to communicate with the card terminal. Serial cable may have been disconnected");
                serialIsDisconnected = true;
            }
        }

        /// <summary>
        /// Queues a TerminalTest. On success it sends a reset abort and, whether that finishes or
        /// times out, starts the job polling loop. A failed or timed-out test sleeps 2 seconds on
        /// the calling thread, then calls startTerminal again to queue a fresh test. This repeats
        /// until stopTerminal clears started.
        /// </summary>
        public void startTerminal(ApiConnection api)
        {
            MIN_DELAY_BETWEEN_NEW_TRANSCTION_REQUESTS = sysConfig.NewTransactionFetchInterval;
            started = true;

            TerminalTest testCmd = new TerminalTest();
            testCmd.startTimeout = 10000; // 10 seconds

            testCmd.onTimeout += (object sender, EventArgs e) =>
            {
                Logger.debug("Operation timed out when testing serial connection to the card terminal", testCmd);
                currentOperation = null;
                executeNext();

                // Thread.Sleep blocks whichever thread raised the timeout.
                Thread.Sleep(2000);
                testCmd = null;
                if (!started)
                {
                    return;
                }
                startTerminal(api);
            };

            testCmd.onFinished += (object sender, EventArgs e) =>
            {
                TerminalSerialCommand.OnFinished args = (TerminalSerialCommand.OnFinished)e;
                Logger.debug("OnFinished");
                if (!started)
                {
                    return;
                }
                if (args.success)
                {
                    Logger.info("Card terminal detected");
                    Logger.info("Waiting for transactions");

                    // The reset is written directly rather than queued; both of its handlers clear
                    // currentOperationAbortRequest so later data reaches currentOperation again.
                    currentOperationAbortRequest = new TerminalAbort(false);
                    currentOperationAbortRequest.startTimeout = 10000;
                    currentOperationAbortRequest.onTimeout += (object asender, EventArgs ae) =>
                    {
                        Logger.warning("Reset request timed out", currentOperationAbortRequest);
                        currentOperationAbortRequest = null;
                        getPaymentJobs(api);
                    };

                    currentOperationAbortRequest.onFinished += (object asender, EventArgs ae) =>
                    {
                        Logger.info("Terminal reset");
                        currentOperationAbortRequest = null;
                        getPaymentJobs(api);
                    };
                    executeCommand(currentOperationAbortRequest);
                }
                else
                {
                    Thread.Sleep(2000);
                    startTerminal(api);
                }
            };

            addToQueue(testCmd);
        }

        /// <summary>
        /// Stops the loops at their next check of started and closes the port; queued commands and
        /// in-flight API requests are left as they are.
        /// </summary>
        public void stopTerminal()
        {
            started = false;
            port.close();
        }

        /// <summary>
        /// Each call asks the API for one new job and calls itself from the continuation, whatever
        /// the result. An array reply means no job and drives periodic status checks. An object
        /// reply is a job. It is acknowledged to the backend synchronously and only then queued as
        /// a sale or refund. In no-queue mode, while a sale or refund runs, it waits the delay and
        /// checks again instead of asking.
        /// </summary>
        private void getPaymentJobs(ApiConnection api)
        {
            if (!started)
            {
                return;
            }
            int delay = 0;

            if (lastGetJobsRequestTime != null)
            {
                // Example: with an interval of 10 and 3.7 seconds elapsed, the cast truncates to 3
                // and the delay is 7; with 12 seconds elapsed it stays 0.
                double secondsSinceLastRequest = (DateTime.Now - lastGetJobsRequestTime)?.TotalSeconds ?? 0;

                if ((int)secondsSinceLastRequest < MIN_DELAY_BETWEEN_NEW_TRANSCTION_REQUESTS)
                {
                    delay = MIN_DELAY_BETWEEN_NEW_TRANSCTION_REQUESTS - (int)secondsSinceLastRequest;
                }
            }

            // Stamped before the request goes out, so spacing is measured between request starts.
            lastGetJobsRequestTime = DateTime.Now;

            if (sysConfig.NoQueue == 1 && currentOperation != null && (currentOperation is TerminalNewTransaction || currentOperation is TerminalRefund))
            {
                Utils.runDelayed(delay).ContinueWith((arg) =>
                {
                    getPaymentJobs(api);
                });
            }
            else
            {
                api.requestNewPaymentJob(this, delay).ContinueWith((arg) =>
                {
                    if (arg.Result.success)
                    {
                        JToken parsedJsonContent = JToken.Parse(arg.Result.jsonContent);

                        if (parsedJsonContent is JArray)
                        {
                            // Example: 0 triggers a check and becomes 1, climbs to 9, then 10
                            // wraps to 0, giving one check per ten empty polls.
                            if (statusUpdateCounter == 0)
                            {
                                sendTerminalStatusToBackend();
                            }
                            statusUpdateCounter++;
                            statusUpdateCounter = statusUpdateCounter >= 10 ? 0 : statusUpdateCounter;
                        } 
                        else if (parsedJsonContent is JObject)
                        {
                            int cardPaymentId = (int)parsedJsonContent["card_payment_id"];
                            // Rounding rather than truncating keeps 12.34, which is 1233.9999...
                            // as a double times 100, at 1234.
                            long amount = (long)Math.Round((double)parsedJsonContent["amount"] * 100);
                            string operation = (string)parsedJsonContent["operation"];
                            Logger.info("Received a new payment operation. Database ID: " + cardPaymentId + ", amount: " + amount);

                            ApiUpdatePaymentJobArgs jobUpdateArgs = new ApiUpdatePaymentJobArgs(TerminalId, cardPaymentId);
                            
                            // A missing operation is treated as a sale; any other value leaves
                            // terminal_status unset and later starts no command.
                            if (operation != null && operation == Globals.BackendOperationRefund)
                            {
                                jobUpdateArgs.terminal_status = (int)Globals.TransactionBackendStatusCodes.RefundRequestReceived;
                            }
                            else if (operation == null || operation == Globals.BackendOperationTransaction)
                            {
                                jobUpdateArgs.terminal_status = (int)Globals.TransactionBackendStatusCodes.RequestReceived;
                                jobUpdateArgs.payment_creation_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                jobUpdateArgs.terminal_version = Globals.CONTROLLER_VERSION;
                            }

                            // Blocks this continuation until the acknowledgement returns; the
                            // command is queued only if it succeeds, otherwise the job is logged
                            // and polling continues.
                            if (api.sendSynchronousRequest(new ApiUpdatePaymentJob(config.Key, jobUpdateArgs)))
                            {
                                Logger.info("Changed transaction " + cardPaymentId + " status to received. Starting transaction on the card payment terminal.");
                                try
                                {
                                    if (operation != null && operation == Globals.BackendOperationRefund)
                                    {
                                        jobUpdateArgs.terminal_status = (int)Globals.TransactionBackendStatusCodes.RefundRequestReceived;

                                        string originalTerminalTransactionId = parsedJsonContent["transaction_id"].ToString();
                                        // ParseExact throws on any other format; the catch logs
                                        // the whole job and polling continues.
                                        DateTime origPaymentTimestamp = DateTime.ParseExact((string)parsedJsonContent["payment_timestamp"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                        startRefund(amount, cardPaymentId, originalTerminalTransactionId, origPaymentTimestamp, false);
                                    }
                                    else if (operation == null || operation == Globals.BackendOperationTransaction)
                                    {
                                        startTransaction(amount, cardPaymentId);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.error("Failed to process received transaction." + Environment.NewLine + parsedJsonContent + Environment.NewLine + e.ToString());
                                }
                            }
                            else
                            {
                                Logger.error("Could not update transaction " + cardPaymentId + " status.");
                            }
                        }
                    }
                    getPaymentJobs(api);
                });
                }
        }

        public string getId()
        {
            return TerminalId;
        }

        /// <summary>
        /// Records the backend abort on the running sale, so the status polling does not send a
        /// second abort, and writes an abort to the terminal directly. The cast requires
        /// currentOperation to be a TerminalNewTransaction.
        /// </summary>
        public void abortCurrentTransaction()
        {
            ((TerminalNewTransaction)currentOperation).BackendStatus = (int)Globals.Status.Aborted;
            currentOperationAbortRequest = new TerminalAbort();
            executeCommand(currentOperationAbortRequest);
        }

        /// <summary>
        /// True from sending an abort until it answers or gives up, including the reset sent at
        /// startup.
        /// </summary>
        public bool isAbortingCurrentTransaction()
        {
            return currentOperationAbortRequest != null;
        }

        public bool isBusy()
        {
            // if no queue mode is enabled, show terminal as busy when currently performing a transaction

            if (sysConfig.NoQueue == 1 && currentOperation != null && (currentOperation is TerminalNewTransaction || currentOperation is TerminalRefund))
            {
                // Outside no-queue mode this returns false, since new jobs are simply queued
                // behind the current one.
                return true;
            }

            return false;
        }

        public bool isStarted()
        {
            return started;
        }

        public System.Threading.Tasks.Task<bool> getTerminalConnectedStatus()
        {
            // Reports the flag kept by the status tests rather than probing the port; it stays
            // true until two consecutive tests fail.
            return System.Threading.Tasks.Task.FromResult(!serialIsDisconnected);
        }

        public void runAdminCommand(string command)
        {
        }
    }
}

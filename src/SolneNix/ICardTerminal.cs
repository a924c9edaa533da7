using System.Threading.Tasks;
using System;

namespace SolneNix
{
    /// <summary>
    ///     ICardTerminal interface which the different supported payment terminal models should implement
    /// </summary>
    public interface ICardTerminal
    {
        // Starts a new transaction on the PPOT
        void startTransaction(Int64 amount, int paymentDatabaseId);

        /// <summary>
        /// Starts a refund; isReversal is passed through to the terminal model to choose how the
        /// earlier payment is undone.
        /// </summary>
        void startRefund(Int64 amount, int paymentDatabaseId, String paymentTerminalId, DateTime paymentTerminalTimestamp, bool isReversal);

        // Starts the PPOT connection and perisists the API interface to use for getting information about the transactions
        void startTerminal(ApiConnection api);

        // Stops the PPOT connection. Shouldn't be ran when a transactions is running
        void stopTerminal();

        // Run admin command to terminal (such as testing and setting the terminal)
        void runAdminCommand(String command);

        // Get the terminal id
        String getId();

        // Triggered by startTerminal once the PPOT has been tested and connection established
        event EventHandler onTerminalReady;

        // Triggered everytime a status review is received from PPOT for the given transaction
        event EventHandler onTransactionUpdate;

        // Triggered when transaction is finished succesfully or abortted
        event EventHandler onTransactionFinish;

        // Aborts the current transaction involving the customer
        void abortCurrentTransaction();

        /// <summary>
        /// Reports whether an abort of the current transaction is still under way.
        /// </summary>
        bool isAbortingCurrentTransaction();

        /// <summary>
        /// True while the terminal is handling a command and cannot take another.
        /// </summary>
        bool isBusy();

        bool isStarted();
        /// <summary>
        /// Asynchronously checks whether the terminal connection is currently up.
        /// </summary>
        Task<bool> getTerminalConnectedStatus();
    }
}

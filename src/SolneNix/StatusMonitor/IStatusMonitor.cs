/*
 * Callbacks that report terminal progress: the startup stage, idle status with network, terminal
 * and printer flags, and the begin, update, finish, checking and error steps of a transaction.
 */
using SolneNix;

namespace SolneNix.StatusMonitor
{
    public interface IStatusMonitor
    {
        #region Main window related

        void terminalStarting(int stage);

        void terminalIdle(bool network, bool terminal, bool printer);

        #endregion

        #region Show the processing status to the cash register customer

        void terminalBeginTransaction();

        void terminalUpdateTransaction();

        void terminalFinishTransaction(bool success);

        void terminalCheckingForTransaction();

        void terminalError();

        #endregion
    }
}

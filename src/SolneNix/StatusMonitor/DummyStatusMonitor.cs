/*
 * Implements every status monitor callback as an empty method, so a holder of this monitor gets no
 * reaction to terminal start, idle, transaction or error notifications.
 */
using SolneNix;

namespace SolneNix.StatusMonitor
{
    public class DummyStatusMonitor : IStatusMonitor
    {
        public void terminalStarting(int stage)
        {
        }

        public void terminalIdle(bool network, bool terminal, bool printer)
        {
        }

        public void terminalBeginTransaction()
        {
        }

        public void terminalUpdateTransaction()
        {
        }

        public void terminalFinishTransaction(bool success)
        {
        }

        public void terminalCheckingForTransaction()
        {
        }

        public void terminalError()
        {
        }
    }
}

/*
 * Contract for running one task within a context, with a flag for a task that runs as part of a
 * chain.
 */
using Pegasus.Scheduler.EF;

namespace Pegasus.Scheduler.Runner
{
    public interface IWorkerEx
    {
        bool RunTask(Context context, EF.Task task, bool partOfChain);
    }
}

using System;
using System.Threading;

namespace Shared
{
    public enum StatusMessageType
    {
        Log,
        Trace
    }

    /// <summary>
    /// One piece of work on the interface. Start runs it on a background thread and raises
    /// CompletedOperationEvent with its result when it ends.
    /// </summary>
    public abstract class Operation
    {
        public event Action<Operation, bool> CompletedOperationEvent;

        public void Start()
        {
            new Thread(() =>
            {
                bool success;
                // An exception counts as a failure, so the completion event always fires.
                try { success = RunOperation(); }
                catch (Exception) { success = false; }
                CompletedOperationEvent?.Invoke(this, success);
            })
            { IsBackground = true, Name = GetType().Name }.Start();
        }

        protected abstract bool RunOperation();
    }
}

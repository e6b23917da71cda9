/*
 * Carries one work item notification: the run's result, a progress value, the status before and
 * after, and any exception with a readable description. All fields are readonly and set once by
 * the constructor, so one instance can be shared by every handler of an event.
 */
using System;


namespace org.fentetix.lorretix.dwm
{
    public class WorkItemEventArgs : EventArgs
    {
        #region constructors
        public WorkItemEventArgs(object result, int progress, WorkItemStatus previousStatus, WorkItemStatus currentStatus, Exception exception, string errorDescription)
        {
            Result = result;
            Progress = progress;
            PreviousStatus = previousStatus;
            CurrentStatus = currentStatus;
            ErrorDescr = errorDescription;
            Exception = exception;
        }
        #endregion constructors

        #region public variables
        public readonly object Result;

        public readonly int Progress = 0;

        public readonly WorkItemStatus PreviousStatus;

        public readonly WorkItemStatus CurrentStatus;

        public readonly Exception Exception;

        public readonly string ErrorDescr;
        #endregion public variables
    }
}

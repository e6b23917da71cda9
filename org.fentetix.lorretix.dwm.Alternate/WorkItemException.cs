/*
 * Exception holding a WorkItemErrorCode and a message in its own readonly fields; WorkItem raises
 * it with the Canceled code when an item is canceled.
 */
using System;


namespace org.fentetix.lorretix.dwm
{
    public class WorkItemException : Exception
    {
        #region constructors
        public WorkItemException(WorkItemErrorCode errCode, string errMessage)
        {
            ErrorCode = errCode;
            ErrorMessage = errMessage;
        }
        #endregion constructors

        #region public variables
        public readonly WorkItemErrorCode ErrorCode;
        public readonly string ErrorMessage;
        #endregion public variables
    }
}

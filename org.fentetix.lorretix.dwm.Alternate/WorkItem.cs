/*
 * Runs one unit of background work, supplied by a subclass's ExecWorkItem, and tracks its status,
 * retries and notifications. StartWorkItemExecution marks the item busy, moves Pending to
 * Executing or RetryPending to Retrying, and runs ExecWI asynchronously. ExecWI sends each thrown
 * exception either to RetryWorkItem or to ReportError. EndWorkItemExecution then settles the final
 * status and clears the busy flag. Status, retry count and TimeScheduled are shared between the
 * calling thread and the worker thread, with the object itself as the lock for status writes, and
 * every change is published through events whose handlers are started without waiting.
 */
using System;
using System.Reflection;
using org.fentetix.lorretix.exceptions;

using log4net;


namespace org.fentetix.lorretix.dwm
{
    /// <summary>
    /// Subclasses supply ExecWorkItem. StartWorkItemExecution can be called repeatedly: it does
    /// nothing while a run is in progress or before the retry interval has passed.
    /// </summary>
    public abstract class WorkItem
    {
        #region event delegates
        /// <summary>
        /// All four handler types share one signature; the sender is always the work item itself
        /// and the args are a single shared WorkItemEventArgs per firing.
        /// </summary>
        public delegate void WorkItemStatusEventHandler(object sender, WorkItemEventArgs e);

        public delegate void WorkItemProgressEventHandler(object sender, WorkItemEventArgs e);

        public delegate void WorkItemCompleteEventHandler(object sender, WorkItemEventArgs e);

        public delegate void WorkItemFailedEventHandler(object sender, WorkItemEventArgs e);

        #endregion

        #region constants
        /// <summary>
        /// Starting value of Timeout in every constructor.
        /// </summary>
        private const uint DEFAULT_TIMEOUT = 120000;
        #endregion

        #region member variables
        /// <summary>
        /// Current lifecycle state; every write to it happens under lock(this), from both the
        /// caller's thread and the worker thread.
        /// </summary>
        private WorkItemStatus myStatus;
        private uint myPriority;
        private uint myMaxRetries;
        private uint myRetryInterval;
        /// <summary>
        /// Number of retries already scheduled; RetryWorkItem compares it with myMaxRetries and
        /// increments it, and only the RetryCount setter can reset it.
        /// </summary>
        private uint myRetryCount;
        private readonly DateTime myTimeCreated;
        private DateTime myTimeStarted;
        private readonly Guid myWorkItemId;
        /// <summary>
        /// Start of the wait before the next run. Its default value lies far in the past, so a new
        /// item passes the interval check on its first start.
        /// </summary>
        private DateTime myTimeScheduled;
        private uint myTimeout;
        /// <summary>
        /// True from StartWorkItemExecution until EndWorkItemExecution settles the run, so a start
        /// request made while a run is in progress returns at once.
        /// </summary>
        private bool myIsBusy;

        protected string myKey;
        /// <summary>
        /// Set only by the protected constructor; when true, both successes and failures lead back
        /// to RetryPending and MaxRetries is not consulted.
        /// </summary>
        protected readonly bool myRetryInfinitely;
        /// <summary>
        /// Lets ExecWI be run through BeginInvoke and finished through EndInvoke.
        /// </summary>
        private delegate object WorkItemExecutionDelegate();

        #endregion member variables

        #region events
        /// <summary>Defines an event to fire when a workitem is completed.</summary>
        public event WorkItemCompleteEventHandler OnWorkItemComplete;

        /// <summary>Defines an event to fire when a workitem changes it's status.</summary>
        public event WorkItemStatusEventHandler OnWorkItemStatusChanged;

        /// <summary>Defines an event to fire when the workitem progress gets updated.</summary>
        public event WorkItemProgressEventHandler OnWorkItemProgressChanged;

        /// <summary>Defines an event to fire when the workitem fails.</summary>
        public event WorkItemFailedEventHandler OnWorkItemFailed;
        #endregion events

        #region constructors
        /// <summary>Creates a WorkItem object.</summary>
        public WorkItem()
        {
            //status
            myStatus = WorkItemStatus.Pending;

            //workitem priorty
            myPriority = 5;

            //workitem max retry
            myMaxRetries = 0;

            //workitem retry interval
            myRetryInterval = 0;

            //set time created
            myTimeCreated = DateTime.Now;

            //set WI id
            myWorkItemId = Guid.NewGuid();

            //Do not retry infinitely
            myRetryInfinitely = false;

            myRetryCount = 0;

            myTimeout = DEFAULT_TIMEOUT;

            // Assigned through the property; every constructor leaves the key null and the status
            // Pending.
            Key = null;

            myLog.Info(GetType().Name + " WorkItem created");
        }

        /// <summary>Creates a WorkItem object.</summary>
        /// <param name="priority">Sets the workitem priority.</param>
        /// <param name="maxRetries">Sets maximum number of workitem retries.</param>
        /// <param name="retryInterval">Sets before earch retry in seconds, 0 retry immediately.</param>
        public WorkItem(uint priority, uint maxRetries, uint retryInterval)
        {
            //status
            myStatus = WorkItemStatus.Pending;

            //workitem priorty
            myPriority = priority;

            //workitem max retry
            myMaxRetries = maxRetries;

            //workitem retry interval
            myRetryInterval = retryInterval;

            //set time created
            myTimeCreated = DateTime.Now;

            //set WI id
            myWorkItemId = Guid.NewGuid();

            //Do not retry infinitely
            myRetryInfinitely = false;

            myRetryCount = 0;

            myTimeout = DEFAULT_TIMEOUT;

            Key = null;

            myLog.Info(GetType().Name + " WorkItem created");
        }

        /// <summary>Creates a WorkItem object that retry infinitely upon failure.</summary>
        /// <param name="priority">Sets the workitem priority.</param>
        /// <param name="retryInterval">Sets before earch retry in seconds, 0 retry immediately.</param>
        protected WorkItem(uint priority, bool retryInfinitely, uint retryInterval)
        {
            //status
            myStatus = WorkItemStatus.Pending;

            //workitem priorty
            myPriority = priority;

            //workitem max retry
            myMaxRetries = 0;

            //workitem retry interval
            myRetryInterval = retryInterval;

            //set time created
            myTimeCreated = DateTime.Now;

            //set WI id
            myWorkItemId = Guid.NewGuid();

            //Retry infinitely if requested
            myRetryInfinitely = retryInfinitely;

            // With this constructor MaxRetries starts at 0, so passing false for retryInfinitely
            // makes the first failure final unless MaxRetries is raised later.
            myRetryCount = 0;

            myTimeout = DEFAULT_TIMEOUT;

            Key = null;

            myLog.Info(GetType().Name + " WorkItem created");
        }
        #endregion constructors

        #region accessors and mutators
        /// <summary>
        /// The setter lets callers change the count that RetryWorkItem compares with MaxRetries,
        /// for example resetting it to 0 to allow a fresh set of retries.
        /// </summary>
        public uint RetryCount
        {
            get
            {
                return myRetryCount;
            }
            set
            {
                myRetryCount = value;
            }
        }

        public uint Timeout
        {
            get
            {
                return myTimeout;
            }
            set
            {
                myTimeout = value;
            }
        }

        public DateTime TimeCreated
        {
            get
            {
                return myTimeCreated;
            }
        }

        /// <summary>
        /// Stamped by each StartWorkItemExecution call that actually starts a run, retries
        /// included; GetExecTimeElapsed measures from it.
        /// </summary>
        public DateTime TimeStarted
        {
            get
            {
                return myTimeStarted;
            }
        }

        public Guid WorkItemId
        {
            get
            {
                return myWorkItemId;
            }
        }

        /// <summary>
        /// Reads under the same lock used for writes, so a caller on another thread gets the value
        /// from the last completed write.
        /// </summary>
        public WorkItemStatus Status
        {
            get
            {
                WorkItemStatus status;
                lock (this)
                {
                    status = myStatus;
                }
                return status;
            }
        }

        /// <summary>
        /// Once the item is Canceled no further status can be set here; otherwise the new status is
        /// applied and announced with the previous value, even when both are equal.
        /// </summary>
        public void ChangeStatus(WorkItemStatus status)
        {
            if (myStatus != WorkItemStatus.Canceled){
                lock (this)
                {
                    WorkItemStatus prevStatus = myStatus;
                    myStatus = status;
                    FireStatusChangedEvent(null, 0, prevStatus, myStatus, null, "");
                }
            }
        }

        /// <summary>
        /// Keeps the value in 1 to 10: 0 becomes 1, 15 becomes 10, 7 stays 7. The constructors
        /// write myPriority directly, so only this setter clamps.
        /// </summary>
        public uint Priority
        {
            get
            {
                return myPriority;
            }
            set
            {
                if (value < 1)
                {
                    myPriority = 1;
                }
                if (value > 10)
                {
                    myPriority = 10;
                }
                if (value >= 1 && value <= 10)
                {
                    myPriority = value;
                }
            }
        }

        public uint MaxRetries
        {
            get
            {
                return myMaxRetries;
            }
            set
            {
                myMaxRetries = value;
            }
        }

        public bool RetryInfinitely
        {
            get
            {
                return myRetryInfinitely;
            }
        }

        public uint RetryInterval
        {
            get
            {
                return myRetryInterval;
            }
            set
            {
                myRetryInterval = value;
            }
        }

        /// <summary>
        /// Setting this moves the start of the wait that StartWorkItemExecution checks before the
        /// next run.
        /// </summary>
        public DateTime TimeScheduled
        {
            get
            {
                return myTimeScheduled;
            }
            set
            {
                myTimeScheduled = value;
            }
        }
        #endregion accessors and mutators

        #region member functions
        /// <summary>
        /// Starts every subscribed handler without waiting for it. The invocation list is read
        /// once, so handlers added during the loop are not called, and one WorkItemEventArgs is
        /// shared by all of them. An exception thrown while dispatching one handler is logged and
        /// the loop moves on to the next.
        /// </summary>
        private void FireStatusChangedEvent(object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr)
        {
            if (OnWorkItemStatusChanged != null)
            {
                Delegate[] dele = OnWorkItemStatusChanged.GetInvocationList();
                WorkItemEventArgs eArg = new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);
                foreach (WorkItemStatusEventHandler handler in dele)
                {
                    try
                    {
                        // A handler whose target is a live WinForms control needing marshalling is
                        // posted to that control's thread; a disposed control, or one already on
                        // its own thread, falls through to the thread-pool call below.
                        if (handler.Target is System.Windows.Forms.Control)
                        {
                            System.Windows.Forms.Control aCntrl = handler.Target as System.Windows.Forms.Control;
                            if (aCntrl != null && !aCntrl.IsDisposed && aCntrl.InvokeRequired)
                            {
                                aCntrl.BeginInvoke(handler, new object[] { this, eArg });
                                continue;
                            }
                        }
                        handler.BeginInvoke(this, eArg, null, null);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("WorkItemStatusChangedEventHandler delegate failed.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Same dispatch rules as the status event; being protected, subclasses can call it, for
        /// example from ExecWorkItem, to report progress.
        /// </summary>
        protected void FireProgressChangedEvent(object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr)
        {
            if (OnWorkItemProgressChanged != null)
            {
                Delegate[] dele = OnWorkItemProgressChanged.GetInvocationList();
                WorkItemEventArgs eArg = new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);
                foreach (WorkItemProgressEventHandler handler in dele)
                {
                    try
                    {
                        if (handler.Target is System.Windows.Forms.Control)
                        {
                            System.Windows.Forms.Control aCntrl = handler.Target as System.Windows.Forms.Control;
                            if (aCntrl != null && !aCntrl.IsDisposed && aCntrl.InvokeRequired)
                            {
                                aCntrl.BeginInvoke(handler, new object[] { this, eArg });
                                continue;
                            }
                        }
                        handler.BeginInvoke(this, eArg, null, null);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Error on firing workItem progress changed event, workItem " + GetType(), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Raised by EndWorkItemExecution after a successful run, with the run's result in the
        /// args; dispatch works as for the status event, with debug lines around each handler call.
        /// </summary>
        private void FireWorkItemCompleteEvent(object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr)
        {
            if (OnWorkItemComplete != null)
            {
                Delegate[] dele = OnWorkItemComplete.GetInvocationList();
                WorkItemEventArgs eArg = new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);
                foreach (WorkItemCompleteEventHandler handler in dele)
                {
                    try
                    {
                        if (handler.Target is System.Windows.Forms.Control)
                        {
                            System.Windows.Forms.Control aCntrl = handler.Target as System.Windows.Forms.Control;
                            if (aCntrl != null && !aCntrl.IsDisposed && aCntrl.InvokeRequired)
                            {
								myLog.Debug("BInvoking:" + handler.Target.GetType());
                                aCntrl.BeginInvoke(handler, new object[] { this, eArg });
								myLog.Debug("DBInvoking:" + handler.Target.GetType());
                                continue;
                            }
                        }
						myLog.Debug("Invoking:" + handler.Method.DeclaringType);
                        handler.BeginInvoke(this, eArg, null, null);
						myLog.Debug("DInvoking:" + handler.Method.DeclaringType);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Error on firing workItem progress changed event, workItem " + GetType(), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Raised by ReportError for a final failure and by RetryWorkItem on every failure of an
        /// endless item; subclasses can also call it.
        /// </summary>
        protected void FireWorkItemFailedEvent(object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr)
        {
            if (OnWorkItemFailed != null)
            {
                Delegate[] dele = OnWorkItemFailed.GetInvocationList();
                WorkItemEventArgs eArg = new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);
                foreach (WorkItemFailedEventHandler handler in dele)
                {
                    try
                    {
                        if (handler.Target is System.Windows.Forms.Control)
                        {
                            System.Windows.Forms.Control aCntrl = handler.Target as System.Windows.Forms.Control;
                            if (aCntrl != null && !aCntrl.IsDisposed && aCntrl.InvokeRequired)
                            {
                                aCntrl.BeginInvoke(handler, new object[] { this, eArg });
                                continue;
                            }
                        }
                        handler.BeginInvoke(this, eArg, null, null);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Error on firing workItem progress changed event, workItem " + GetType(), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Begins one asynchronous run if the item is idle and its wait has passed, then returns
        /// without waiting for the result.
        /// </summary>
        public void StartWorkItemExecution()
        {
            //return if workitem is busy
            if (myIsBusy)
            {
                return;
            }

            // Runs only when more than RetryInterval seconds have passed since TimeScheduled: with
            // an interval of 30, a call 20 seconds after scheduling does nothing and a call 31
            // seconds after starts the run.
            if (myRetryInterval < (DateTime.Now - myTimeScheduled).TotalSeconds)
            {
                //set workitem on busy mode
                lock (this)
                {
                    // Set under the lock before the run starts; EndWorkItemExecution clears it
                    // once the run has been settled.
                    myIsBusy = true;

                    WorkItemExecutionDelegate WIDelegate = ExecWI;

                    // Status moves and the status event happen only for direct subclasses of
                    // WorkItem; for deeper subclasses the status stays as it was, and
                    // EndWorkItemExecution sees that unchanged value.
                    if (GetType().BaseType == typeof(WorkItem))
                    {
                        WorkItemStatus prevStatus = myStatus;

                        // Pending becomes Executing and RetryPending becomes Retrying; any other
                        // status stays, and the event below still fires with it.
                        switch (myStatus)
                        {
                            case WorkItemStatus.Pending:
                                myStatus = WorkItemStatus.Executing;
                                break;
                            case WorkItemStatus.RetryPending:
                                myStatus = WorkItemStatus.Retrying;
                                break;
                        }

                        FireStatusChangedEvent(null, 0, prevStatus, myStatus, null, "");

                        // Endless items do not log each start.
                        if (!RetryInfinitely)
                        {
                            myLog.Info(GetType().Name + " WorkItem started...");
                        }
                    }

                    myTimeStarted = DateTime.Now;

                    // Runs ExecWI on a pool thread; the delegate is passed as state so
                    // EndWorkItemExecution can call EndInvoke on the same instance.
                    WIDelegate.BeginInvoke(EndWorkItemExecution, WIDelegate);

                    // The calling thread then pauses 60 milliseconds while still holding the lock,
                    // so other threads locking this item wait at least that long.
                    System.Threading.Thread.Sleep(60);
                }
            }
        }

        /// <summary>
        /// Marks the item Canceled unless it is already Canceled or Complete, and announces it with
        /// a WorkItemException carrying the reason. A running ExecWorkItem is not stopped; when it
        /// ends, EndWorkItemExecution returns early, no completion event is raised and myIsBusy
        /// stays set, so later start calls do nothing.
        /// </summary>
        public virtual void CancelWorkItemExecution(string reason)
        {
            if (myStatus == WorkItemStatus.Canceled || myStatus == WorkItemStatus.Complete)
            {
                return;
            }

            WorkItemStatus prevStatus = myStatus;

            lock (this)
            {
                myStatus = WorkItemStatus.Canceled;
            }

            WorkItemException exception = new WorkItemException(WorkItemErrorCode.Canceled, reason);

            FireStatusChangedEvent(null, 0, prevStatus, myStatus, exception, reason);

            myLog.Info(GetType().Name + " WorkItem has been canceled(" + reason + ").");
        }

        /// <summary>
        /// Runs the subclass work on the worker thread and classifies any exception. Network
        /// errors, provider errors and any other exception go to RetryWorkItem, which may schedule
        /// another run. Bad passwords, usernames, expired passwords and bad security tokens go
        /// straight to ReportError and end in Error. Every failure returns null.
        /// </summary>
        private object ExecWI()
        {
            object result = null;

            // Prefix for the log text; each catch appends its own details.
            string er = GetType().Name + " WorkItem ERROR. ";

            try
            {
                result = ExecWorkItem();
                return result;
            }
            catch (System.Net.WebException webEx)
            {
                er += webEx.Message;
                myLog.Error(er, webEx);
                // Network errors go through the retry path, like provider failures.
                RetryWorkItem(webEx, er);
                return null;
            }
            catch (InvalidPasswordException invPEx)
            {
                er = er + ("Invalid Password. " + invPEx.ErrorMessage);
                myLog.Error(er);
                ReportError(invPEx, invPEx.ErrorMessage);
                return null;
            }
            catch (InvalidUsernameException invUsrEx)
            {
                er = er + ("Invalid Username " + invUsrEx.ErrorMessage);
                myLog.Error(er);
                ReportError(invUsrEx, "Invalid user credentials. " + invUsrEx.ErrorMessage);
                return null;
            }
            catch (ExpiredPasswordException exPwdEx)
            {
                er += exPwdEx.ErrorMessage;
                myLog.Error(er);
                ReportError(exPwdEx, "Password is expired or no longer valid.");
                return null;
            }
            catch (NetworkProviderException providerEx)
            {
                er += providerEx.Code + " " + providerEx.ErrorMessage;
                myLog.Error(er);
                RetryWorkItem(providerEx, er);
                return null;
            }
            catch (InvalidSecurityTokenException invTokenEx)
            {
                er = er + ("Invalid Security Token. " + invTokenEx.ErrorMessage);
                myLog.Error(er);
                ReportError(invTokenEx, invTokenEx.ErrorMessage);
                return null;
            }
            catch (Exception ex)
            {
                er += ex.Message;

                myLog.Error(er);

                // The empty friendly text makes a final failure report the exception's own
                // message.
                RetryWorkItem(ex, "");

                return null;
            }
        }

        /// <summary>
        /// Completion callback of the asynchronous run. It collects the result, then under the lock
        /// turns the status left by the run into the final one and clears myIsBusy.
        /// </summary>
        private void EndWorkItemExecution(IAsyncResult ar)
        {
            myLog.Debug("Ending workitem" + GetHashCode());
            // A canceled item is left as it is: no result is read, no events fire and myIsBusy is
            // not cleared.
            if (myStatus == WorkItemStatus.Canceled)
            {
                return;
            }

            object result = null;

            try
            {
                WorkItemExecutionDelegate del = (WorkItemExecutionDelegate)ar.AsyncState;
                // If EndInvoke throws, the error is logged below and result stays null.
                result = del.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                myLog.Error("Failed to call EndInvoke on workitem " + GetType(), ex);
            }

            myLog.Debug("Ending workitem: Before lock");
            lock (this)
            {

                myLog.Debug("Ending workitem: In lock" + GetHashCode());

                WorkItemStatus prevStatus = myStatus;

                if (myRetryInfinitely)
                {
                    // Pending, RetryPending and Error mean the run did not succeed; RetryPending
                    // and Error are set during a failed run by RetryWorkItem or ReportError.
                    if (myStatus != WorkItemStatus.Pending && myStatus != WorkItemStatus.RetryPending && myStatus != WorkItemStatus.Error)
                    {
                        try
                        {
                            myLog.Debug(GetType() + " INFINITE WorkItem Complete.");
                            myLog.Debug("Ending workitem: Before stat e" + GetHashCode());
                            // An endless job never settles on Complete: each run that did not end
                            // in Pending, RetryPending or Error reports success and then goes back
                            // to RetryPending.
                            FireStatusChangedEvent(result, 0, prevStatus, WorkItemStatus.RetryPending, null, "");
                            myLog.Debug("Ending workitem: before com e" + GetHashCode());
                            FireWorkItemCompleteEvent(result, 0, prevStatus, WorkItemStatus.RetryPending, null, "");
                        }
                        finally
                        {
                            // Set in finally so the status becomes RetryPending even if raising an
                            // event throws.
                            myStatus = WorkItemStatus.RetryPending;
                        }
                    }
                    // Restarts the wait after every endless run, failed or not, so the next one
                    // starts only after RetryInterval seconds.
                    myTimeScheduled = DateTime.Now;
                }
                else
                {
                    // Executing or Retrying means ExecWI returned without RetryWorkItem or
                    // ReportError changing the status, so the run succeeded. Error and
                    // RetryPending were set during the run and are kept; a RetryPending item runs
                    // again on a later start call.
                    switch (myStatus)
                    {
                        case WorkItemStatus.Executing:
                        case WorkItemStatus.Retrying:
                            try
                            {
                                myLog.Debug("Ending workitem: before s e" + GetHashCode());
                                FireStatusChangedEvent(result, 0, prevStatus, WorkItemStatus.Complete, null, "");
                                myLog.Debug("Ending workitem: before c e" + GetHashCode());
                                FireWorkItemCompleteEvent(result, 0, prevStatus, WorkItemStatus.Complete, null, "");
                            }
                            finally
                            {
                                // Assigned in finally so Complete holds even if raising the events
                                // throws.
                                myStatus = WorkItemStatus.Complete;
                            };
                            break;
                        case WorkItemStatus.Error:
                            break;
                        case WorkItemStatus.RetryPending:
                            break;
                    }
                    myLog.Debug(GetType() + "WorkItem Complete, status: " + myStatus);
                }
                // Cleared for every run that was not canceled, letting StartWorkItemExecution
                // begin a new run.
                myIsBusy = false;
            }
        	myLog.Debug("Ending workitem: Leaving" + GetHashCode());
        }
        /// <summary>Will return the elapsed time since the executing of the workitem, or -1 if it is not executing</summary>
        public long GetExecTimeElapsed()
        {
            long result = -1;
            // Only Executing and Retrying count as running; for example, 1.5 seconds after
            // TimeStarted this returns 1500.
            if (myStatus == WorkItemStatus.Executing || myStatus == WorkItemStatus.Retrying)
            {
                result = Convert.ToInt64((DateTime.Now - myTimeStarted).TotalMilliseconds);
            }
            return result;
        }

        /// <summary>
        /// Label for callers; constructors set it to null and nothing else in this class reads it.
        /// </summary>
        public string Key
        {
            get { return myKey; }
            set { myKey = value; }
        }

        /// <summary>
        /// Decides what follows a failed run: a canceled item stays Canceled and is logged, endless
        /// items and items with retries left go to RetryPending, and all others end in Error
        /// through ReportError.
        /// </summary>
        public void RetryWorkItem(Exception exception, string friendlyErrorMessage)
        {
            if (myStatus == WorkItemStatus.Canceled)
            {
                lock (this)
                {
                    myStatus = WorkItemStatus.Canceled;
                }

                ReportError(new WorkItemException(WorkItemErrorCode.Canceled, GetType().Name + " WorkItem has been canceled."), GetType().Name + " WorkItem has been canceled.");
                myLog.Error(GetType().Name + " WorkItem has been canceled.", exception);
            }
            else
            {
                // Endless items ignore MaxRetries: each failure sets RetryPending, raises both the
                // status and failed events, and restarts the wait.
                if (myRetryInfinitely && myStatus != WorkItemStatus.Canceled)
                {
                    WorkItemStatus prevStatus = myStatus;
                    lock (this)
                    {
                        myStatus = WorkItemStatus.RetryPending;
                    }
                    FireStatusChangedEvent(null, 0, prevStatus, myStatus, exception, exception.Message);
                    myLog.Error(GetType().Name + " INFINITE WorkItem failed.");
                    FireWorkItemFailedEvent(null, 0, prevStatus, myStatus, exception, exception.Message);
                    myTimeScheduled = DateTime.Now;
                }
                else if (myRetryCount < myMaxRetries)
                {
                    WorkItemStatus prevStatus = myStatus;
                    lock (this)
                    {
                        myStatus = WorkItemStatus.RetryPending;
                    }
                    FireStatusChangedEvent(null, 0, prevStatus, myStatus, exception, exception.Message);
                    // With no interval the next run is requested at once; otherwise TimeScheduled
                    // starts the wait that StartWorkItemExecution checks.
                    if (myRetryInterval == 0)
                    {
                        StartWorkItemExecution();
                    }
                    else
                    {
                        myTimeScheduled = DateTime.Now;
                    }

                    myRetryCount++;
                    myLog.Info(GetType().Name + " Retry #" + myRetryCount);
                }
                else
                {
                    // An empty friendly message, as ExecWI passes for unexpected exceptions, falls
                    // back to the exception's own message.
                    if (friendlyErrorMessage != "")
                    {
                        ReportError(exception, friendlyErrorMessage);
                    }
                    else
                    {
                        ReportError(exception, exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the item in Error and raises the status and failed events with the friendly text,
        /// unless the item is Canceled. The logged attempt count is RetryCount + 1, counting the
        /// first run.
        /// </summary>
        private void ReportError(Exception exception, string friendlyErrDescr)
        {
            if (myStatus != WorkItemStatus.Canceled)
            {
                WorkItemStatus prevStatus = myStatus;
                lock (this)
                {
                    myStatus = WorkItemStatus.Error;
                }

                myLog.Error(GetType().Name + " WorkItem failed after " + (myRetryCount + 1) + " attempts... " + exception.Message);

                FireStatusChangedEvent(null, 0, prevStatus, myStatus, exception, friendlyErrDescr);

                FireWorkItemFailedEvent(null, 0, prevStatus, myStatus, exception, friendlyErrDescr);
            }
        }

        /// <summary>
        /// Same as the other overload, but criteria is passed as the Result of both events.
        /// </summary>
        private void ReportError(object criteria, Exception exception, string friendlyErrDescr)
        {
            if (myStatus != WorkItemStatus.Canceled)
            {
                WorkItemStatus prevStatus = myStatus;
                lock (this)
                {
                    myStatus = WorkItemStatus.Error;
                }

                myLog.Error(GetType().Name + " WorkItem failed after " + (myRetryCount + 1) + " attempts... " + exception.Message);

                FireStatusChangedEvent(criteria, 0, prevStatus, myStatus, exception, friendlyErrDescr);

                FireWorkItemFailedEvent(criteria, 0, prevStatus, myStatus, exception, friendlyErrDescr);
            }
        }
        #endregion member functions
        /// <summary>
        /// One logger named after WorkItem, shared by every subclass; log lines add GetType().Name
        /// to show the concrete type.
        /// </summary>
        private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #region abstract member functions
        /// <summary>
        /// Work done by the subclass on a pool thread; its return value becomes the Result of the
        /// completion events, and any exception it throws is handled by ExecWI.
        /// </summary>
        protected abstract object ExecWorkItem();

        #endregion
    }
}

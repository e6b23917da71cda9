namespace org.fentetix.lorretix.dwm {

using System;
using System.Threading;
using System.Windows.Forms;
using log4net;

    /// <summary>
    /// Carries one snapshot of a work item's state to listeners; every field is readonly, so one
    /// instance can be shared by all handlers of an event.
    /// </summary>
    public class WorkItemEventArgs : EventArgs
    {
        public readonly object Result;
        public readonly int Progress;
        public readonly WorkItemStatus PreviousStatus;
        public readonly WorkItemStatus CurrentStatus;
        public readonly Exception Exception;
        public readonly string ErrorDescr;
        public WorkItemEventArgs(object result, int progress, WorkItemStatus previousStatus, WorkItemStatus currentStatus, Exception exception, string errorDescription)
        {
            this.Result = result;
            this.Progress = progress;
            this.PreviousStatus = previousStatus;
            this.CurrentStatus = currentStatus;
            this.ErrorDescr = errorDescription;
            this.Exception = exception;
        }
    }

    /// <summary>
    /// The error text is kept in ErrorMessage and not passed to the base constructor, so the
    /// inherited Message of this exception does not carry it.
    /// </summary>
    public class WorkItemException : Exception
    {
        public readonly WorkItemErrorCode ErrorCode;
        public readonly string ErrorMessage;

        public WorkItemException(WorkItemErrorCode errCode, string errMessage)
        {
            this.ErrorCode = errCode;
            this.ErrorMessage = errMessage;
        }
    }

    /// <summary>
    /// The events inside this class is fired from DWM base and can be catched so that
    /// we can throw information to the UI (for example, progress info).
    /// To catch these events, we MUST create instance of WorkItem derived type (eg. WorkItemListScene), and catch the event
    /// through that instance. Catching WorkItem event on the type itself is NOT possible
    /// I know it's lame, but probably this is a windows design flaw
    /// </summary>
    public abstract class WorkItem
    {
        /// <summary>
        /// All four handler types share one signature, but each event is cast back to its own type
        /// when fired, so a handler must be added to the event of its own type.
        /// </summary>
        public delegate void WorkItemStatusEventHandler(object sender, WorkItemEventArgs e);
        public delegate void WorkItemProgressEventHandler(object sender, WorkItemEventArgs e);
        public delegate void WorkItemFailedEventHandler(object sender, WorkItemEventArgs e);
        public delegate void WorkItemCompleteEventHandler(object sender, WorkItemEventArgs e);
        /// <summary>
        /// Run through BeginInvoke on a pool thread; the same delegate instance travels as the
        /// async state so EndWorkItemExecution can call EndInvoke on it.
        /// </summary>
        private delegate Object WorkItemExecutionDelegate();

        /// <summary>
        /// Milliseconds, so 120000 is two minutes. Only stored and exposed by Timeout; nothing here
        /// enforces it.
        /// </summary>
        private const uint DEFAULT_TIMEOUT = 120000;

        private WorkItemStatus            myStatus;
        private uint                      myPriority;
        private uint                      myMaxRetries;
        private uint                      myRetryInterval;
        private uint                      myRetryCount;
        private readonly DateTime         myTimeCreated;
        private DateTime                  myTimeStarted;
        private readonly Guid             myWorkItemId;
        private DateTime                  myTimeScheduled;
        private uint                      myTimeout;

        /// <summary>
        /// To control work item from returning its pool, while it's not
        /// finish running yet.
        /// </summary>
        private          bool             myIsBusy;
        protected     string            myKey;
        /// <summary>
        /// Fixed at construction. When true, MaxRetries and RetryCount are ignored and the item
        /// goes back to RetryPending after every run, whether it succeeded or failed.
        /// </summary>
        protected readonly bool          myRetryInfinitely;

        /// <summary>
        /// Event handler on WorkItem complete execution
        /// </summary> 
        public event WorkItemCompleteEventHandler OnWorkItemComplete;

        /// <summary>
        /// Event handler on WorkItem status has changed
        /// </summary>
        public event WorkItemStatusEventHandler OnWorkItemStatusChanged;

        /// <summary>
        /// Event handler on WorkItem progress
        /// </summary>
        public event WorkItemProgressEventHandler OnWorkItemProgressChanged;

        /// <summary>
        /// Event handler on WorkItem failed
        /// </summary>
        public event WorkItemFailedEventHandler OnWorkItemFailed;

        private static readonly ILog myLog = LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Does the real work on a pool thread. Return a result, or throw to take the retry or
        /// error path in ExecWI; a return value alone never marks the item as failed.
        /// </summary>
        protected abstract object ExecWorkItem();

        #region INITIALIZE WORKITEM

        public WorkItem()
        {
            myStatus = WorkItemStatus.Pending;
            // Default priority 5 is in the middle of the 1 to 10 range that the Priority setter
            // enforces.
            myPriority = 5;
            myMaxRetries = 0;
            myRetryInterval = 0;
            myTimeCreated = DateTime.Now;
            myWorkItemId = Guid.NewGuid();
            myRetryInfinitely = false;
            myRetryCount = 0;
            myTimeout = DEFAULT_TIMEOUT;

            Key = null;

            myLog.Info( GetType().Name + " WorkItem created" );
        }

        /// <summary>
        /// Priority is stored as given here and skips the 1 to 10 clamp in the Priority setter. The
        /// retry interval is in seconds, because StartWorkItemExecution compares it with
        /// TotalSeconds.
        /// </summary>
        public WorkItem( uint priority
                        , uint maxRetries
                        , uint retryInterval )
        {
            myStatus = WorkItemStatus.Pending;
            myPriority = priority;
            myMaxRetries = maxRetries;
            myRetryInterval = retryInterval;
            myTimeCreated = DateTime.Now;
            myWorkItemId = Guid.NewGuid();
            myRetryInfinitely = false;
            myRetryCount = 0;
            myTimeout = DEFAULT_TIMEOUT;

            Key = null;

            myLog.Info( GetType().Name + " WorkItem created" );
        }

        /// <summary>
        /// The only way to set myRetryInfinitely. MaxRetries is left at 0 because the infinite path
        /// never reads it.
        /// </summary>
        protected WorkItem( uint priority
                        , bool retryInfinitely
                        , uint retryInterval )
        {
            myStatus = WorkItemStatus.Pending;
            myPriority = priority;
            myMaxRetries = 0;
            myRetryInterval = retryInterval;
            myTimeCreated = DateTime.Now;
            myWorkItemId = Guid.NewGuid();
            myRetryInfinitely = retryInfinitely;
            myRetryCount = 0;
            myTimeout = DEFAULT_TIMEOUT;

            Key = null;

            myLog.Info( GetType().Name + " WorkItem created" );
        }

        #endregion

        #region PROPERTY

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
                return this.myWorkItemId;
            }
        }

        public WorkItemStatus Status
        {
            get
            {
                WorkItemStatus stat;
                // The lock makes a read taken while another thread changes the status see a
                // consistent value.
                lock(this)
                {
                    stat = this.myStatus;
                }
                return stat;
            }
        }

        /// <summary>
        /// You can change WorkItem status using this method.
        /// Status: Pending, Error, Complete, Executing, RetryPending, or Retrying
        /// </summary>
        /// <param name="status">The new status</param>
        public void ChangeStatus( WorkItemStatus status )
        {
            // Once an item is Canceled it stays Canceled; a later call is ignored and fires no
            // event. The check is made outside the lock.
            if( this.myStatus != WorkItemStatus.Canceled ) {
                WorkItemStatus prevStatus;
                lock(this)
                {
                    prevStatus = this.myStatus;
                    this.myStatus = status;
                    // Handlers are started with BeginInvoke, so the event is only queued while the
                    // lock is held and the handlers run later on other threads.
                    FireStatusChangedEvent(null, 0, prevStatus, myStatus, null, "");
                }
            }
        }

        public uint Priority
        {
            get
            {
                return myPriority;
            }
            // Out-of-range values are clamped, not rejected: 0 becomes 1 and 15 becomes 10.
            set
            {
                if( value < 1 ) {
                    myPriority = 1;
                }
                if( value > 10 ) {
                    myPriority = 10;
                }
                if( value >= 1 && value <= 10 ) {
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
        /// The time this workitem scheduled to be executed.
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

        /**
            Will fire the status changed event.
            The WorkItemEventArgs will contain all the args supplied
        **/
        private void FireStatusChangedEvent( object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr )
        {
            /// only fire if at least one of the delegate listen to the event
            if( OnWorkItemStatusChanged != null ) {

                /// get all listener
                Delegate[] list = OnWorkItemStatusChanged.GetInvocationList();

                /// construct the event args
                WorkItemEventArgs eventParam = 
                    new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);

                /// error is what we earned from testing .NET .41
                foreach( Delegate d in list ) {
                    // The invocation list is walked one entry at a time so that each listener gets
                    // its own dispatch and a throw while dispatching one does not stop the others.
                    WorkItemStatusEventHandler evt = d as WorkItem.WorkItemStatusEventHandler;
                    try {
                        // A handler whose target is a live control on another thread is marshalled
                        // to that control's UI thread.
                        if( evt.Target is Control ) {
                            Control c = evt.Target as Control;
                            if( c != null && !c.IsDisposed && c.InvokeRequired ) {
                                c.BeginInvoke( evt, new object [] { this, eventParam } );
                                continue;
                            }
                        }
                        // Any other handler, including one on a disposed control, runs on a pool
                        // thread. Its EndInvoke is never called, so an exception thrown inside the
                        // handler is not seen here.
                        evt.BeginInvoke( this, eventParam, null, null );
                    }
                    catch( Exception e ) {
                        /// we should catch this exception to prevent it from influencing the DWM thread
                        myLog.Error( "WorkItemStatusChangedEventHandler delegate failed.", e );
                    }
                }
            }
        }

        /**
            Will fire the progress changed event
            The WorkItemEventArgs will contain all the args supplied
        **/
        protected void FireProgressChangedEvent( object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr )
        {
            /// only fire if at least one of the delegate listen to the event
            if( OnWorkItemProgressChanged != null ) {

                /// get all listener
                Delegate[] list = OnWorkItemProgressChanged.GetInvocationList();

                /// construct the event args
                WorkItemEventArgs eventParam = new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);

                /// error is what we earned from testing .NET .41
                foreach( Delegate d in list ) {
                    // Same dispatch as the status event: UI thread for live controls, pool thread
                    // otherwise.
                    WorkItemProgressEventHandler evt = d as WorkItem.WorkItemProgressEventHandler;
                    try {
                        if( evt.Target is Control ) {
                            Control c = evt.Target as Control;
                            if( c != null && !c.IsDisposed && c.InvokeRequired ) {
                                c.BeginInvoke( evt, new object [] { this, eventParam } );
                                continue;
                            }
                        }
                        evt.BeginInvoke( this, eventParam, null, null );
                    }
                    catch( Exception e ) {
                        /// we should catch this exception to prevent it from influencing the DWM thread
                        myLog.Error( "Error on firing workItem progress changed event, workItem " + this.GetType().ToString(), e );
                    }
                }
            }
        }

        /**
            Will fire the complete event
            The WorkItemEventArgs will contain all the args supplied
        **/
        private void FireWorkItemCompleteEvent( object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr )
        {
            /// only fire if at least one of the delegate listen to the event
            if( OnWorkItemComplete != null ) {

                /// get all listener
                Delegate[] list = OnWorkItemComplete.GetInvocationList();

                /// construct the event args
                WorkItemEventArgs eventParam = new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);

                /// error is what we earned from testing .NET .41
                foreach( Delegate d in list ) {
                    // The Debug lines around each dispatch record whether a complete handler was
                    // marshalled to a control or run on a pool thread.
                    WorkItemCompleteEventHandler evt = d as WorkItem.WorkItemCompleteEventHandler;
                    try {
                        if( evt.Target is Control ) {
                            Control c = evt.Target as Control;
                            if( c != null && !c.IsDisposed && c.InvokeRequired ) {

                                myLog.Debug( "BInvoking:" + evt.Target.GetType().ToString() );

                                c.BeginInvoke( evt, new object [] { this, eventParam } );

                                myLog.Debug( "DBInvoking:" + evt.Target.GetType().ToString() );

                                continue;
                            }
                        }
                        
                        // The handler's declaring type is logged, since a static handler has no target.
                        myLog.Debug( "Invoking:" + evt.Method.DeclaringType.ToString() );

                        evt.BeginInvoke( this, eventParam, null, null );

                        myLog.Debug( "DInvoking:" + evt.Method.DeclaringType.ToString() );

                    }
                    catch( Exception e ) {
                        /// we should catch this exception to prevent it from influencing the DWM thread
                        myLog.Error( "Error on firing workItem progress changed event, workItem " + this.GetType().ToString(), e );
                    }
                }
            }
        }

        /**
            Will fire the failed event
            The WorkItemEventArgs will contain all the args supplied
        **/
        protected void FireWorkItemFailedEvent( object result, int progress, WorkItemStatus prevStatus, WorkItemStatus currStatus, Exception exception, string errDescr )
        {
            /// only fire if at least one of the delegate listen to the event
            if( OnWorkItemFailed != null ) {

                /// get all listener
                Delegate[] list = OnWorkItemFailed.GetInvocationList();

                /// construct the event args
                WorkItemEventArgs eventParam = new WorkItemEventArgs(result, progress, prevStatus, currStatus, exception, errDescr);

                /// error is what we earned from testing .NET .41
                foreach( Delegate d in list ) {
                    // Same dispatch as the other events. This runs after the status has already
                    // been set to Error or RetryPending.
                    WorkItemFailedEventHandler evt = d as WorkItem.WorkItemFailedEventHandler;
                    try {
                        if( evt.Target is Control ) {
                            Control c = evt.Target as Control;
                            if( c != null && !c.IsDisposed && c.InvokeRequired ) {
                                c.BeginInvoke( evt, new object [] { this, eventParam } );
                                continue;
                            }
                        }
                        evt.BeginInvoke( this, eventParam, null, null );
                    }
                    catch( Exception e ) {
                        /// we should catch this exception to prevent it from influencing the DWM thread
                        myLog.Error( "Error on firing workItem progress changed event, workItem " + this.GetType().ToString(), e );

                    }
                }
            }
        }

        #endregion PROPERTY

        #region EXECUTION

        /// <summary>
        /// Start execution of this workitem
        /// </summary>
        public void StartWorkItemExecution()
        {
            ///
            /// if still running, then not allow to restart
            /// 
            if( myIsBusy ) {
                // A run is still in flight; EndWorkItemExecution clears myIsBusy when it finishes.
                // The check is made outside the lock.
                return;
            }

            // Waits until RetryInterval seconds have passed since myTimeScheduled. For example,
            // with an interval of 30 and the item scheduled at 10:00:00, a call at 10:00:20 does
            // nothing and a call at 10:00:31 starts the run. A new item's myTimeScheduled is
            // DateTime.MinValue, so its first run is never held back.
            if (myRetryInterval < (DateTime.Now - myTimeScheduled).TotalSeconds)
            {
                lock( this )
                {
                    myIsBusy = true;

                    WorkItemExecutionDelegate exec = new WorkItemExecutionDelegate(ExecWI);

                    // Only a class that derives directly from WorkItem gets the status move and
                    // the event here. A deeper subclass keeps its current status, and
                    // EndWorkItemExecution then treats a Pending status as having nothing to
                    // complete.
                    if( this.GetType().BaseType == typeof(WorkItem) ) {
                        WorkItemStatus prevStatus = myStatus;
                        // Any status other than Pending or RetryPending stays as it is, but the
                        // event still fires with the same value before and after.
                        switch ( myStatus ) {
                            case WorkItemStatus.Pending:
                                myStatus = WorkItemStatus.Executing;
                                break;
                            case WorkItemStatus.RetryPending:
                                myStatus = WorkItemStatus.Retrying;
                                break;
                        }
                        FireStatusChangedEvent(null, 0, prevStatus, myStatus, null, "");

                        if (!myRetryInfinitely) {
                            myLog.Info(GetType().Name + " WorkItem started...");
                        }
                    }

                    myTimeStarted = DateTime.Now;
                    // Returns at once; the work runs on a pool thread and EndWorkItemExecution
                    // runs when it finishes.
                    exec.BeginInvoke( new AsyncCallback(EndWorkItemExecution), exec );

                    // Sleeps while holding the lock, so every other lock on this item waits at
                    // least 60 ms.
                    Thread.Sleep( 60 );
                }
            }
        }

        /// <summary>
        /// Cancel execution.
        /// </summary>
        /// <param name="reason"></param>
        public virtual void CancelWorkItemExecution( string reason )
        {
            // The check is made outside the lock, so two cancels at the same moment can both fire
            // the event.
            if( ( myStatus != WorkItemStatus.Canceled ) 
                && ( myStatus != WorkItemStatus.Complete ) )  
            {
                WorkItemStatus prevStatus = myStatus;

                lock( this )
                {
                    myStatus = WorkItemStatus.Canceled;
                }
                // A cancel does not stop a run already in progress. EndWorkItemExecution just
                // returns without firing any event.
                this.FireStatusChangedEvent(null, 0, prevStatus, myStatus, new WorkItemException(WorkItemErrorCode.Canceled, reason), reason);

                myLog.Info( GetType().Name + " WorkItem has been canceled("+reason+")." );				
            }
        }

        /// <summary>
        /// Execute the task, if we have error, we call the RetryWorkItem method to retry this WorkItem
        /// </summary>
        /// <returns>object or null</returns>
        private Object ExecWI()
        {
            Object result = null;
            string errDescr = GetType().Name + " WorkItem ERROR. ";
            try 
            {
                // Errors caught below never reach EndInvoke, because each catch returns null
                // instead of throwing; each one retries the item or reports its error.
                result = ExecWorkItem();
                return result;
            }
            catch( System.Net.WebException webEx ) 
            {
                errDescr += webEx.Message;
                myLog.Error( errDescr, webEx );

                this.RetryWorkItem( webEx, errDescr );
                return null;
            }
            catch( org.fentetix.lorretix.exceptions.InvalidPasswordException ex ) 
            {
                errDescr += "Invalid Password. " + ex.ErrorMessage;
                myLog.Error(errDescr);

                this.ReportError(ex, ex.ErrorMessage );
                return null;
            }
            catch( org.fentetix.lorretix.exceptions.InvalidUsernameException ex ) 
            {
                errDescr += "Invalid Username " + ex.ErrorMessage;
                myLog.Error(errDescr);
				this.ReportError(ex,"Invalid user credentials. " + ex.ErrorMessage );

                return null;
            }
            catch( org.fentetix.lorretix.exceptions.ExpiredPasswordException ex ) 
            {
                errDescr += ex.ErrorMessage;
                myLog.Error(errDescr );
                this.ReportError(ex, "Password is expired or no longer valid.");

                return null;
            }
            catch( org.fentetix.lorretix.exceptions.NetworkProviderException ex ) 
            {
                errDescr = errDescr + ex.Code + " " + ex.ErrorMessage;
                myLog.Error( errDescr );

                this.RetryWorkItem(ex, errDescr );
                return null;
            }
            catch( org.fentetix.lorretix.exceptions.InvalidSecurityTokenException ex ) 
            {
                errDescr += "Invalid Security Token. " + ex.ErrorMessage;
                myLog.Error( errDescr );

                this.ReportError(ex, ex.ErrorMessage );
                return null;
            }
            catch( Exception e ) 
            {
                errDescr += e.Message;
                myLog.Error( errDescr);

                // An empty friendly message makes RetryWorkItem report exception.Message when no
                // retries are left.
                this.RetryWorkItem( e, "" );
                return null;
            }
        }

        /// <summary>
        /// this is the "onEndInvoke" for the ExecWI (Work item execution thread)
        /// </summary>
        /// <param name="ar"></param>
        private void EndWorkItemExecution( IAsyncResult ar )
        {
            myLog.Debug( "Ending workitem"+GetHashCode() );

            // Returns before the lock and before myIsBusy is reset, so a canceled item stays busy
            // and StartWorkItemExecution can never run it again.
            if( myStatus == WorkItemStatus.Canceled ) {
                return;
            }

            Object result = null;

            try {
                WorkItemExecutionDelegate exec = (WorkItemExecutionDelegate) ar.AsyncState;
                // An exception from EndInvoke is only logged; the item still completes below with
                // a null result.
                result = exec.EndInvoke( ar );
            }
            catch( Exception e ) {
                myLog.Error( "Failed to call EndInvoke on workitem " + GetType().ToString(), e );
            }

            myLog.Debug( "Ending workitem: Before lock" );
            lock( this )
            {
                myLog.Debug( "Ending workitem: In lock"+GetHashCode() );

                WorkItemStatus prevStatus = myStatus;
                if( myRetryInfinitely ) {
                    // Pending or RetryPending here means RetryWorkItem already handled a failure
                    // during the run, and Error that ReportError did, so no completion is fired.
                    if( ( myStatus != WorkItemStatus.Pending ) && 
                        ( myStatus != WorkItemStatus.RetryPending ) &&
                        ( myStatus != WorkItemStatus.Error ) )
                    {
                        try {
                            myLog.Debug( this.GetType().ToString() + " INFINITE WorkItem Complete." );

                            myLog.Debug( "Ending workitem: Before stat e"+GetHashCode() );
                            // The events report RetryPending before the field changes; the finally
                            // sets the status even if a dispatch throws.
                            this.FireStatusChangedEvent(result, 0, prevStatus, WorkItemStatus.RetryPending, null, "");
                            myLog.Debug( "Ending workitem: before com e"+GetHashCode() );
                            this.FireWorkItemCompleteEvent(result, 0, prevStatus, WorkItemStatus.RetryPending, null, "");
                        }
                        finally {
                            myStatus = WorkItemStatus.RetryPending;
                        }
                    }
                    // The next run waits RetryInterval seconds from this point, after a success as
                    // well as after a failure.
                    myTimeScheduled = DateTime.Now;
                }
                else {
                    // Only a run still marked Executing or Retrying counts as a success. Error and
                    // RetryPending were already set on the failure path and fire no completion.
                    switch( myStatus ) {
                        case WorkItemStatus.Executing:
                        case WorkItemStatus.Retrying:
                            try {
                                myLog.Debug( "Ending workitem: before s e"+GetHashCode() );
                                this.FireStatusChangedEvent(result, 0, prevStatus, WorkItemStatus.Complete, null, "");
                                myLog.Debug( "Ending workitem: before c e"+GetHashCode() );
                                this.FireWorkItemCompleteEvent(result, 0, prevStatus, WorkItemStatus.Complete, null, "");
                            }
                            finally {
                                myStatus = WorkItemStatus.Complete;
                            }
                            break;
                        case WorkItemStatus.RetryPending:
                        case WorkItemStatus.Error:
                        default:
                            break;
                    }
                    myLog.Debug( GetType().ToString() + "WorkItem Complete, status: " + myStatus.ToString() );
                }
                // Cleared last, inside the lock, so a new start cannot overlap the status update
                // above.
                myIsBusy = false;
            }
            myLog.Debug( "Ending workitem: Leaving"+GetHashCode() );
        }

        /// <summary>
        /// Get the total ms system has been executing this workitem.
        /// </summary>
        /// <returns>ms elapsed, or -1 when workitem is currently not running</returns>
        public long GetExecTimeElapsed() {
            long msElapsed = -1;
            if (myStatus == WorkItemStatus.Executing ||
                myStatus == WorkItemStatus.Retrying) 
            {
                // Measured from the last start, so it counts only the current attempt, not earlier
                // retries.
                msElapsed = Convert.ToInt64( ( DateTime.Now - myTimeStarted ).TotalMilliseconds );
            }
            return msElapsed;
        }

        public string Key
        {
            get
            {
                return myKey;
            }
            set
            {
                myKey = value;
            }
        }

        /// <summary>
        /// Used for retrying the workitem when exception happened.
        /// State machine transition info:
        /// - When retry interval is 0 second, Wi will immediately retried.
        /// - When retry interval > 0, Wi will mark as RetryPending and look at this guy when retry
        ///   interval reached
        /// </summary>
        /// <param name="exception"></param>
        public void RetryWorkItem( Exception exception, string friendlyErrorMessage ) 
        {
            // Reached when a cancel arrives while a run is in progress. ReportError skips Canceled
            // items, so this call fires no failure event.
            if( myStatus == WorkItemStatus.Canceled ) {
                lock( this ) {
                    // possibility of someone cancel after error occured
                    myStatus = WorkItemStatus.Canceled;
                }
                this.ReportError( new WorkItemException( WorkItemErrorCode.Canceled, GetType().Name + " WorkItem has been canceled."), GetType().Name + " WorkItem has been canceled."  );
                myLog.Error( GetType().Name + " WorkItem has been canceled." , exception);
                return;
            }

            if(myRetryInfinitely && myStatus != WorkItemStatus.Canceled) {
                WorkItemStatus prevStatus = myStatus;
                lock( this ) {
                    myStatus = WorkItemStatus.RetryPending;
                }
                this.FireStatusChangedEvent( null, 0, prevStatus, myStatus, exception, exception.Message );
                myLog.Error( GetType().Name + " INFINITE WorkItem failed." );
                this.FireWorkItemFailedEvent( null, 0, prevStatus, myStatus, exception, exception.Message );
                myTimeScheduled = DateTime.Now;
            }
            else
            {
                // RetryCount counts retries, not attempts: with MaxRetries 2 the item runs at most
                // 3 times before reporting Error.
                if( myRetryCount < myMaxRetries ) {
                    WorkItemStatus prevStatus = myStatus;
                    // retry the baseFeedGetter
                    lock( this ) {
                        myStatus = WorkItemStatus.RetryPending;
                    }
                    this.FireStatusChangedEvent( null, 0, prevStatus, myStatus, exception, exception.Message );
                    /// this is workitem retry
                    if ( myRetryInterval == 0 )
                        StartWorkItemExecution();
                    else
                        myTimeScheduled = DateTime.Now;
                    /// if its baseFeed Retry, Wait until RetryInterval passed
                    myRetryCount++;
                    myLog.Info( GetType().Name+" Retry #"+myRetryCount );
                }
                else {
                    // The caller's friendly message is used when there is one; otherwise the raw
                    // exception message is shown.
                    if (friendlyErrorMessage != "" )
                        this.ReportError( exception, friendlyErrorMessage );
                    else
                        this.ReportError( exception, exception.Message );
                }
            }
        }

        /// <summary>
        /// Used for reporting the workitem, the error is stored within the status
        /// Status will be set to error
        /// </summary>
        /// <param name="exception"></param>
        private void ReportError( Exception exception, string friendlyErrDescr ) 
        {
            if( myStatus != WorkItemStatus.Canceled ) {
                WorkItemStatus prevStatus = myStatus;
                lock( this ) {
                    myStatus = WorkItemStatus.Error;
                }
                // The attempt count is RetryCount + 1, the first run plus every retry.
                myLog.Error( GetType().Name + " WorkItem failed after " + (myRetryCount+1) + " attempts... " + exception.Message );
                this.FireStatusChangedEvent( null, 0, prevStatus, myStatus, exception, friendlyErrDescr );
                this.FireWorkItemFailedEvent( null, 0, prevStatus, myStatus, exception, friendlyErrDescr );
            }
        }

        /// <summary>
        /// Same as the two-argument overload, except that criteria is sent to listeners in the
        /// Result field.
        /// </summary>
        private void ReportError( Object criteria, Exception exception, string friendlyErrDescr ) 
        {
            if( myStatus != WorkItemStatus.Canceled ) {
                WorkItemStatus prevStatus = myStatus;
                lock( this ) {
                    myStatus = WorkItemStatus.Error;
                }
                myLog.Error( GetType().Name + " WorkItem failed after " + (myRetryCount+1) + " attempts... " + exception.Message );
                this.FireStatusChangedEvent( criteria, 0, prevStatus, myStatus, exception, friendlyErrDescr );
                this.FireWorkItemFailedEvent( criteria, 0, prevStatus, myStatus, exception, friendlyErrDescr );
            }
        }

        #endregion EXECUTION
    }

}

using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace org.fentetix.lorretix.dwm 
{
    /*    WorkItemQueue       
     *    
     *    Work Item Queue management and execution class
     * 
     */

    /// <summary>
    /// Work item queue
    /// </summary>
    public class WorkItemQueue
    {
		private static readonly ILog myLog=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public delegate void QueueChangeEventHandler(object sender, EventArgs e);
		public delegate void QueueOverflowEventHandler(object sender, EventArgs e);

		public event QueueChangeEventHandler OnQueueChange;
		public event QueueOverflowEventHandler OnQueueOverflow;

        public const int MAX_QUEUE_COUNT = 100;         //Default Max queue count
        public const int MAX_CONCURRENT_WI_COUNT = 25;  //Default Max simultaneous workitems executing
        public const int QUEUE_WAKEUP_INTERVAL = 1000;  //Default wakeup interval
        public const int DEFAULT_TIMEOUT = 600000;      //Default queue timeout

        private uint myMaxQueueCount;                   //Max queue count
        private uint myConcurrentWorkItemCount;         //Current simultaneous workitems executing
        private uint myMaxConcurrentWorkItemCount;      //Max simultaneous workitems executing
        private uint myQueueWakeupInterval;             //Wakeup interval of the workitem execution loop
        private uint myTimeout;                         //Queue timeout

        private AutoResetEvent myAutoResetEvent;        //Event to control waiting on main thread
        private ArrayList myWorkItemQueue = null;       //Main Work Item execution queue
        private object myLockObject = new object();     //Lock object

        //Constructor
        public WorkItemQueue()
        {
            //Initialize the queue
            myWorkItemQueue = ArrayList.Synchronized(new ArrayList());

            //Initialize the active item count
            myConcurrentWorkItemCount = 0;

            //Assign defaults
            myMaxQueueCount = MAX_QUEUE_COUNT;
            myMaxConcurrentWorkItemCount = MAX_CONCURRENT_WI_COUNT;
            myQueueWakeupInterval = QUEUE_WAKEUP_INTERVAL;
            myTimeout = DEFAULT_TIMEOUT;

            //Get main queue new thread
            Thread queueThread = new Thread(new ThreadStart(ExecAll));
            // A background thread does not keep the process alive when the application closes.
            queueThread.IsBackground = true;
            queueThread.Name = "WorkItemQueueThread";

            //Initialize wakeup event
            myAutoResetEvent = new AutoResetEvent(false);

            //Start queue thread if it has normal priority
            if (queueThread.Priority == ThreadPriority.Normal)
                queueThread.Start();
            myLog.Info("WorkItemQueue created.");
        }

        /// <summary>
        /// Gets the number of items in the queue
        /// </summary>
        public int WorkItemCount
        {
            get
            {
                // myWorkItemQueue is already a synchronized wrapper, so wrapping it again only
                // adds another layer around the same list.
                return ArrayList.Synchronized(myWorkItemQueue).Count;
            }
        }

        /// <summary>
        /// Gets or sets the queue execution timeout
        /// </summary>
        public uint Timeout
        {
            get { return myTimeout; }
            set { lock (myLockObject) myTimeout = value; }
        }

        /// <summary>
        /// Gets or sets the maximum number of items in queue.
        /// </summary>
        public uint MaxQueueCount
        {
            get { return myMaxQueueCount; }
            set { lock (myLockObject) myMaxQueueCount = value; }
        }

        /// <summary>
        /// Gets or sets the maximum number of executing items.
        /// </summary>
        public uint MaxConcurrentWorkItemCount
        {
            get { return myMaxConcurrentWorkItemCount; }
            set { lock (myLockObject) myMaxConcurrentWorkItemCount = value; }
        }

        /// <summary>
        /// Gets or sets the dequeue and check interval.
        /// </summary>
        public uint QueueWakeupInterval
        {
            get { return myQueueWakeupInterval; }
            set { lock (myLockObject) myQueueWakeupInterval = value; }
        }

        /// <summary>
        /// Gets the number of current executing items.
        /// </summary>
        public uint ConcurrentWorkItemCount
        {
            get { return myConcurrentWorkItemCount; }
        }

        /// <summary>
        /// Gets the ArrayList queue.
        /// </summary>
        public ArrayList WorkItemQueueArray
        {
            get { return myWorkItemQueue; }
        }

        /// <summary>
        /// These lock on this, not on myLockObject, so the setters and the counter use different
        /// locks.
        /// </summary>
        private void IncrementActiveItmCount()
        {
            lock (this)
            {
                myConcurrentWorkItemCount++;
            }
        }

        private void DecrementActiveItmCount()
        {
            lock (this)
            {
                myConcurrentWorkItemCount--;
            }
        }

        //Adds a workitem to the queue. Sorts the queue.
        public void AddWorkItem(WorkItem workItem)
        {
            //Wrap workitemlist
            ArrayList _workItemList=ArrayList.Synchronized(myWorkItemQueue);

            myLog.Debug("AddWorkItem: After wrapping");

            // With a limit of 100 the 101st item is refused.
            if (_workItemList.Count >= myMaxQueueCount)
            {
                FireQueueOverflowEvent();
                myLog.Error("Queue overflow!!! Can't have more then " + myMaxQueueCount + " items.");
                throw new WorkItemException(WorkItemErrorCode.Canceled, "Queue overflow!!! Can't have more then " + myMaxQueueCount + " items.");
            }

            myLog.Debug("AddWorkItem: Before IsInQueue");

            //If Work Item is not already queued
            if (workItem.Key != null && IsInQueue(workItem))
            {
                myLog.Debug("Work item duplication:" + workItem.Key);
            }
            else
            {
                myLog.Debug("AddWorkItem: Before Pending check");
               
                //add work item...
                if (workItem.Status == WorkItemStatus.Pending)
                {
                    //Attach event, before the execution loop can start the item
                    workItem.OnWorkItemStatusChanged += new WorkItem.WorkItemStatusEventHandler(workItem_OnWorkItemStatusChanged);

                    lock (myWorkItemQueue.SyncRoot)
                    {
                        myWorkItemQueue.Add(workItem);
                        // Sorting after every add keeps the execution loop walking the items in
                        // WorkItemPriorityComparer order.
                        myWorkItemQueue.Sort(new WorkItemPriorityComparer());
                    }

                    //Wakeup queue
                    myAutoResetEvent.Set();
                }
                myLog.Debug("AddWorkItem: Before fire");

                //Fire queue change because of add
                FireQueueChangeEvent();
                myLog.Debug("AddWorkItem: BDone");
            }
        }

        //Checks if the workitem is already queued
        private bool IsInQueue(WorkItem workItem)
        {
            WorkItem myWork;

            lock (myWorkItemQueue.SyncRoot)
            {
                foreach (Object o in myWorkItemQueue)
                {
                    myWork = (WorkItem)o;
                    if (myWork.Key == workItem.Key)
                    {
                        if (myWork.Status != WorkItemStatus.Complete && myWork.Status != WorkItemStatus.Canceled)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        //Queue execution loop
        public void ExecAll()
        {
            //Wrap workitemlist
            ArrayList _workItemList=ArrayList.Synchronized(myWorkItemQueue);

            while (true)
            {
                //Work item 
				WorkItem workItem=null;

				try
				{
					//Wait our precious time
					myAutoResetEvent.WaitOne(Convert.ToInt32(myQueueWakeupInterval), true);
					myLog.Debug("Main loop: After sleep");

					//Enumerate all items in the queue
					if(System.Threading.Monitor.TryEnter(myWorkItemQueue.SyncRoot, 555))
					{
						for (int i = 0; i < _workItemList.Count; i++)
						{
							workItem = (WorkItem) _workItemList[i];
										

							// Each item is locked on its own object for up to one second; an item
							// that stays locked is skipped for this pass and seen again on the
							// next.
							if(System.Threading.Monitor.TryEnter(workItem, QUEUE_WAKEUP_INTERVAL))
							{
								myLog.Debug("Main loop: Before main if " + i + " " + workItem.GetType().Name);
							
					
								long execTime=workItem.GetExecTimeElapsed();
								//Check for timeout
								if (workItem.Timeout < execTime || myTimeout < execTime)
								{
									//If timeout retry
									myLog.Error(workItem.GetType().Name+" WorkItem timed out. Retrying...");
									workItem.RetryWorkItem(new WorkItemException(WorkItemErrorCode.Timeout, workItem.GetType().Name+" WorkItem timed out. Retrying..."), "");
								}
								else
								{								
									//If the workitem is Pending or RetryPending execute
									if (workItem.Status == WorkItemStatus.Pending ||
										workItem.Status == WorkItemStatus.RetryPending)
									{
										myLog.Debug("Mail Loop: About to attempt start");

										//Make sure we are not executing more items then allowed
										if (myMaxConcurrentWorkItemCount > myConcurrentWorkItemCount)
										{
											myLog.Debug("Main loop: Starting " + workItem.GetType().Name);
											workItem.StartWorkItemExecution();
											myLog.Debug("Main loop: Finished starting " + workItem.GetType().Name);
										}
										else
										{
											myLog.Debug("Main Loop: Before overflow");
											FireQueueOverflowEvent();
											myLog.Debug("Queue overflow!!! Can't run more then " + myMaxConcurrentWorkItemCount + " items simultaneously\r\nItem will execute later...");
										}

									}
									else if (workItem.Status == WorkItemStatus.Complete ||
										workItem.Status == WorkItemStatus.Canceled)
									{
										myLog.Info(workItem.GetType().Name + " WorkItem " + workItem.Status);

										//Detach event
										workItem.OnWorkItemStatusChanged -= new WorkItem.WorkItemStatusEventHandler(workItem_OnWorkItemStatusChanged);

										myLog.Debug("Main Loop: After event detach");
										// Removing inside the index loop moves the next item down
										// into slot i, and i++ then passes over it until the next
										// pass.
										_workItemList.Remove(workItem);
										myLog.Debug("Main Loop: After remove workitem");
									}

									//When worker item is ERROR, it is removed from the queue
									else if (workItem.Status == WorkItemStatus.Error)
									{
										myLog.Error(workItem.GetType().Name + " WorkItem ERROR. Removing from queue...");

										//Detach event
										workItem.OnWorkItemStatusChanged -= new WorkItem.WorkItemStatusEventHandler(workItem_OnWorkItemStatusChanged);

										_workItemList.Remove(workItem);
									
									}
								}
								// Reached only when the item lock was taken, so the Exit here
								// pairs with that TryEnter.
								Monitor.Exit(workItem);
								workItem = null;
							}
							else
							{
								myLog.Debug("Could not get main loop lock for " + workItem.GetType().ToString() + " " + workItem.GetHashCode());
							}
						}
						// Exit runs only on the normal path; if an exception is thrown first, the
						// catch below releases both locks instead.
						Monitor.Exit(myWorkItemQueue.SyncRoot);

						myLog.Debug("Main Loop: Before fire queue change");
						FireQueueChangeEvent();
						myLog.Debug("Main Loop: After fire queue change");
					}
					else
					{
						myLog.Debug("Could not get main loop lock for queue");
					}
				}
				catch(Exception ex)
				{
					try
					{
						// workItem may still hold an item whose lock was never taken, or may be
						// null; Monitor.Exit throws in both cases, and the empty catch discards
						// that.
						Monitor.Exit(workItem);
					}
					catch{}
					try
					{
						Monitor.Exit(myWorkItemQueue.SyncRoot);
					}
					catch{}
					workItem = null;
					myLog.Error("Main DWM loop error",ex);
					//in case of error (in executing the main loop) wait a
					//little bit to take a load off the computer
					Thread.Sleep(QUEUE_WAKEUP_INTERVAL);
				}
            } // while
        }

        //Cancel a workitem in the queue
        public void CancelWorkItem(Guid workItemId)
        {
            myLog.Debug("CancelWorkItem: Before lock");
            WorkItem myWorkItem;

            //Find the workitem
            lock (myWorkItemQueue.SyncRoot)
            {
                foreach (Object o in myWorkItemQueue)
                {
                    myWorkItem = (WorkItem)o;

                    if (myWorkItem.WorkItemId == workItemId)
                    {
                        myWorkItem.CancelWorkItemExecution("By User");

                        break;
                    }
                }
            }
            myLog.Debug("CancelWorkItem: Before fire");

            //Fire queue change because of cancel
            FireQueueChangeEvent();
            myLog.Debug("CancelWorkItem: Done");
        }

        #region ** Event Handlers **

        protected void FireQueueChangeEvent()
        {
            try
            {
                if (OnQueueChange != null)
                {
                    //Get all delegates subscribed to the event
                    Delegate[] array = OnQueueChange.GetInvocationList();

                    //Go through the list and try to call each delegate
                    foreach (QueueChangeEventHandler eventHandler in array)
                    {
                        EventArgs e = new EventArgs();
                        try
                        {
                            // Handlers whose target is a Control are marshalled with BeginInvoke
                            // onto the control's thread when called from another thread. One
                            // failing handler is logged and does not stop the others.
                            if (eventHandler.Target is System.Windows.Forms.Control)
                            {
                                //controls bomb out if you attempt to call a delegate
                                //from a thread other than the one it was created on, so
                                //create a dynamic delegate and invoke it using a method that
                                //operates within the control's thread

                                Control form = eventHandler.Target as Control;

                                // A disposed control is called directly instead of through
                                // BeginInvoke.
                                if (form != null && !form.IsDisposed && form.InvokeRequired)
                                    form.BeginInvoke(eventHandler, new object[] { this, e });
                                else
                                    eventHandler.Invoke(this, e);
                            }
                            else
                                eventHandler.Invoke(this, e);

                        }
                        catch (Exception ex)
                        {
                              myLog.Error("QueueChange delegate failed.", ex);
                        }
                    }
                }
            }
            catch { }
        }

        protected void FireQueueOverflowEvent()
        {
            if (OnQueueOverflow != null)
            {
                EventArgs e = new EventArgs();

                //controls bomb out if you attempt to call a delegate
                //from a thread other than the one it was created on, so
                //create a dynamic delegate and invoke it using a method that
                //operates within the control's thread
                if (OnQueueOverflow.Target is System.Windows.Forms.Control)
                {
                    Control form = OnQueueOverflow.Target as Control;

                    form.BeginInvoke(OnQueueOverflow, new object[] { this, e });
                }
                else
                    OnQueueOverflow(this, e);
            }
        }

        //Queue change method
        private void workItem_OnWorkItemStatusChanged(object sender, WorkItemEventArgs e)
        {
            myLog.Debug("Change for:"+sender.GetHashCode());
            myLog.Debug(sender.GetType().Name + " Prev: " + e.PreviousStatus);
            myLog.Debug(sender.GetType().Name + " Curr: " + e.CurrentStatus);

            // The count goes up only on entry to Executing or Retrying from another state, and
            // down only on leaving those two for Complete, Canceled, Error or RetryPending, so
            // moving between Executing and Retrying leaves it as it is.
            UpdateExecutingItemsCount(e.PreviousStatus, e.CurrentStatus);

            myLog.Debug("Finish Change for:"+sender.GetHashCode());
        }

        private void UpdateExecutingItemsCount(WorkItemStatus prevStatus, WorkItemStatus currStatus)
        {
            switch (currStatus)
            {
                case WorkItemStatus.Complete:

                    if (prevStatus == WorkItemStatus.Executing ||
                        prevStatus == WorkItemStatus.Retrying)
                    {
                        DecrementActiveItmCount();
                    }

                    break;
                case WorkItemStatus.Canceled:

                    if (prevStatus == WorkItemStatus.Executing ||
                        prevStatus == WorkItemStatus.Retrying)
                    {
                        DecrementActiveItmCount();
                    }

                    break;
                case WorkItemStatus.Error:

                    if (prevStatus == WorkItemStatus.Executing ||
                        prevStatus == WorkItemStatus.Retrying)
                    {
                        DecrementActiveItmCount();
                    }

                    break;
                // Suspended and Pending, like RetryPending, free the slot of an executing item.
                case WorkItemStatus.Suspended:
                case WorkItemStatus.Pending:
                case WorkItemStatus.RetryPending:

                    if (prevStatus == WorkItemStatus.Executing ||
                        prevStatus == WorkItemStatus.Retrying)
                    {
                        DecrementActiveItmCount();
                    }

                    break;
                case WorkItemStatus.Executing:

                    if (prevStatus != WorkItemStatus.Executing &&
                        prevStatus != WorkItemStatus.Retrying)
                    {
                        IncrementActiveItmCount();
                    }

                    break;
                case WorkItemStatus.Retrying:

                    if (prevStatus != WorkItemStatus.Executing &&
                        prevStatus != WorkItemStatus.Retrying)
                    {
                        IncrementActiveItmCount();
                    }

                    break;
            }
        }
          #endregion

        //Stops the queue...
        public void CancelAllWorkItems()
        {
            WorkItem works;

            try
            {
                myLog.Debug("Start cancel all");

                lock (myWorkItemQueue.SyncRoot)
                {
                    // Each item is only asked to cancel; the execution loop removes it later once
                    // its status is Complete or Canceled.
                    foreach (Object o in myWorkItemQueue)
                    {
                        works = (WorkItem)o;
                        works.CancelWorkItemExecution("Cancel All");
                    }
                }
                myLog.Debug("Finished cancelling all");

            }
            catch (Exception ex)
            {
                myLog.Error("CancelAllWorkItems error. ",ex);
            }
        }

    }
}

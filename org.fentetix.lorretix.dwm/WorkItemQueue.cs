using System;
using System.Collections;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;

using log4net;

using org.fentetix.lorretix.exceptions;
using org.fentetix.lorretix.dwm;

namespace org.fentetix.lorretix.dwm
{
	/// <summary>
	/// Holds prioritized work items and drives them from one background thread that wakes on each
	/// add or every wakeup interval to start, retry or remove items.
	/// </summary>
	public class WorkItemQueue
	{
		/// <summary>
		/// Defaults copied into the instance fields by the constructor; the properties below can
		/// change them later.
		/// </summary>
		public const int MAX_QUEUE_COUNT = 100;
		public const int MAX_CONCURRENT_WI_COUNT = 25;
		public const int QUEUE_WAKEUP_INTERVAL = 1000;
		/// <summary>
		/// 600000 ms is ten minutes.
		/// </summary>
		public const int DEFAULT_TIMEOUT = 600000;


		private static readonly ILog myLog = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);		
		private object myLockObject = new object();

		private ArrayList myWorkItemQueue;
		private uint myMaxQueueCount;
		private uint myConcurrentWorkItemCount;
		private uint myMaxConcurrentWorkItemCount;
		private uint myQueueWakeupInterval;
		private uint myTimeout;

		/// <summary>
		/// Set by AddWorkItem so the worker loop starts a new pending item at once instead of
		/// waiting out the wakeup interval.
		/// </summary>
		private AutoResetEvent myAutoResetEvent;

		public delegate void QueueChangeEventHandler(object sender, System.EventArgs e);
		public event WorkItemQueue.QueueChangeEventHandler OnQueueChange;

		public delegate void QueueOverflowEventHandler(object sender, System.EventArgs e);
		public event WorkItemQueue.QueueOverflowEventHandler OnQueueOverflow;


		public WorkItemQueue()
		{
			// Every other member locks this list's SyncRoot, so any code that walks the list must
			// take that same lock.
			this.myWorkItemQueue = ArrayList.Synchronized(new ArrayList());
			this.myConcurrentWorkItemCount = 0;
			this.myMaxQueueCount = MAX_QUEUE_COUNT;
			this.myMaxConcurrentWorkItemCount = MAX_CONCURRENT_WI_COUNT;
			this.myQueueWakeupInterval = QUEUE_WAKEUP_INTERVAL;
			this.myTimeout = DEFAULT_TIMEOUT;

			Thread t = new Thread(new ThreadStart(ExecAll));
			t.IsBackground = true;
			t.Name = "WorkItemQueueThread";
			myAutoResetEvent = new AutoResetEvent(false);

			// A freshly created thread has Normal priority, so this start runs whenever the
			// constructor does.
			if(t.Priority == ThreadPriority.Normal)
				t.Start();

			myLog.Info("WorkItemQueue created.");
		}



		public int WorkItemCount
		{
			get{return ArrayList.Synchronized(myWorkItemQueue).Count;}
		}

		/// <summary>
		/// Default for the timeout threshold of the dwm. In miliseconds.
		/// </summary>
		public uint Timeout 
		{
			get{return myTimeout;} 
			set 
			{
				lock(myLockObject)
				{
					myTimeout = value;
				}
			}
		}

		/// <summary>
		/// Sets or gets maximum queue capacity.
		/// </summary>
		public uint MaxQueueCount 
		{
			get{return myMaxQueueCount;}
			set
			{
				lock(myLockObject)
				{
					myMaxQueueCount = value;
				}
			}
		}

		/// <summary>
		/// Sets or gets maximum number of simultaneously executing tasks.
		/// </summary>
		public uint MaxConcurrentWorkItemCount
		{
			get{return myMaxConcurrentWorkItemCount;}
			set
			{
				lock(myLockObject)
				{
					myMaxConcurrentWorkItemCount = value;
				}
			}
		}

		/// <summary>
		/// Sets or gets the queue wakup interval.
		/// </summary>
		public uint QueueWakeupInterval
		{
			get{return myQueueWakeupInterval;}
			set
			{
				lock(myLockObject)
				{
					myQueueWakeupInterval = value;
				}
			}
		}


		public uint ConcurrentWorkItemCount
		{
			get{return myConcurrentWorkItemCount;}
		}


		public ArrayList WorkItemQueueArray
		{
			get{return myWorkItemQueue;}
		}
		

		/// <summary>
		/// These counters lock on this instance, not myLockObject or the list's SyncRoot, so they
		/// do not block against the queue scans.
		/// </summary>
		private void IncrementActiveItmCount()
		{
			lock(this)
			{
				myConcurrentWorkItemCount++;
			}
		}

		private void DecrementActiveItmCount()
		{
			lock(this)
			{
				myConcurrentWorkItemCount--;
			}
		}


		#region WorkItem queue handling code

		public void AddWorkItem(WorkItem workItem)
		{ 
			ArrayList myLocalWorkItemQueue = ArrayList.Synchronized(myWorkItemQueue);
			// do queue management, throw exception if needed
			//If workitem has a key, make sure it doesn't already exist in the queue

			myLog.Debug("AddWorkItem: After wrapping");

			// Adding is refused once the list holds max items.
			if(myLocalWorkItemQueue.Count >= myMaxQueueCount)
			{
				FireQueueOverflowEvent();
				myLog.Error("Queue overflow!!! Can't have more then "+
					myMaxQueueCount+" items.");
				throw new WorkItemException(WorkItemErrorCode.Canceled, "Queue overflow!!! Can't have more then "+
					myMaxQueueCount+" items.");
			}	

			myLog.Debug("AddWorkItem: Before IsInQueue");

			// Items with a null key are never checked for duplicates.
			if(workItem.Key != null && IsInQueue(workItem))
			{
				myLog.Debug("Work item duplication:"+workItem.Key);
				return;
			}


			myLog.Debug("AddWorkItem: Before Pending check");

			//if its pending, add to queue
			if(workItem.Status == WorkItemStatus.Pending)
			{
				// The status handler keeps ConcurrentWorkItemCount in step; it is attached before
				// the worker loop can start the item, and the loop detaches it when it removes the
				// item.
				workItem.OnWorkItemStatusChanged += new WorkItem.WorkItemStatusEventHandler(workItem_OnWorkItemStatusChanged);
				// Sorting under the same lock keeps the worker loop from reading the list halfway
				// through a re-sort.
				lock(myWorkItemQueue.SyncRoot)
				{
					myWorkItemQueue.Add(workItem);
					// sort the items in the queue according to their priority
					myWorkItemQueue.Sort(new WorkItemPriorityComparer());
				}

				myAutoResetEvent.Set();
			}
			myLog.Debug("AddWorkItem: Before fire");

			//Fire a queue change event
			FireQueueChangeEvent();

			myLog.Debug("AddWorkItem: BDone");
		}


		private bool IsInQueue(WorkItem workItem)
		{
			lock(myWorkItemQueue.SyncRoot)
			{
				// go through the queue and compare the keys
				foreach(WorkItem wi in myWorkItemQueue)
				{
					// A key matches only while the earlier item is still live; finished or
					// canceled items with the same key do not block a new one.
					if(wi.Key == workItem.Key &&
						wi.Status != WorkItemStatus.Complete && 
						wi.Status != WorkItemStatus.Canceled)
						return true;
				}//foreach
			}//lock

			return false;
		}


 

		/// <summary>
		/// Worker loop. Each pass takes the queue lock and then each item's own lock, handles
		/// timeout first, then start, then removal, and raises one change event per pass.
		/// </summary>
		public void ExecAll()
		{
			ArrayList myLocalWorkItemQueue = ArrayList.Synchronized(myWorkItemQueue);

			bool lockTaken;
			WorkItem workItem = null;

			while(true)// run foerever
			{
				try
				{
					// Returns early when AddWorkItem sets the event, otherwise after the wakeup
					// interval.
					myAutoResetEvent.WaitOne(Convert.ToInt32(myQueueWakeupInterval), true);
					myLog.Debug("Main loop: After sleep");

					// A bounded wait keeps the loop alive if another thread holds the queue lock
					// for long.
					lockTaken = Monitor.TryEnter(myWorkItemQueue.SyncRoot, 555);
					if(!lockTaken)
					{
						myLog.Debug("Could not get main loop lock for queue");
						continue;
					}

					//foreach wi in queue
					for(int i=0; i < myLocalWorkItemQueue.Count; i++)
					{
						workItem = (WorkItem)myLocalWorkItemQueue[i];

						// An item locked elsewhere is skipped for this pass and looked at again on
						// the next one.
						lockTaken = Monitor.TryEnter(workItem, QUEUE_WAKEUP_INTERVAL);
						if(!lockTaken)
						{
							myLog.Debug("Could not get main loop lock for "+workItem.GetType().ToString()+" "+workItem.GetHashCode());
							continue;
						}


						///////////////////////////////
						// Lock For WorkItem, i-th item in Queue
						///////////////////////////////

						myLog.Debug("Main loop: Before main if "+i.ToString()+" "+  workItem.GetType().Name   );									
						long execTime = workItem.GetExecTimeElapsed(); 
						// The tighter of the item's own timeout and the queue-wide timeout wins.
						if(workItem.Timeout < execTime  ||
							myTimeout < execTime)
						{
							myLog.Error(workItem.GetType().Name +" WorkItem timed out. Retrying...");
							workItem.RetryWorkItem(
								new WorkItemException(WorkItemErrorCode.Timeout, workItem.GetType().Name +" WorkItem timed out. Retrying..."),
								"" );
						}
						// if status is pending, start the workitem
						else if(workItem.Status == WorkItemStatus.Pending ||
							workItem.Status == WorkItemStatus.RetryPending)
						{							
							myLog.Debug("Mail Loop: About to attempt start");
							
							// start only if our queue hasn't exceeded the max concurrent item count
							if(myMaxConcurrentWorkItemCount > myConcurrentWorkItemCount)
							{
								myLog.Debug("Main loop: Starting "+workItem.GetType().Name);
							
								workItem.StartWorkItemExecution();

								myLog.Debug("Main loop: Finished starting "+workItem.GetType().Name);
							}
							else
							{
								myLog.Debug("Main Loop: Before overflow");
								FireQueueOverflowEvent();
								myLog.Debug("Queue overflow!!! Can't run more then "+
									myMaxConcurrentWorkItemCount+" items simultaneously"+
									"\r\nItem will execute later...");
							}

						}
							// if status is done or error remove it from the queue
						else if(workItem.Status == WorkItemStatus.Complete ||
							workItem.Status == WorkItemStatus.Canceled)
						{
							myLog.Info(workItem.GetType().Name+" WorkItem "+workItem.Status);
							workItem.OnWorkItemStatusChanged -= new WorkItem.WorkItemStatusEventHandler(workItem_OnWorkItemStatusChanged);
							myLog.Debug("Main Loop: After event detach");
							// Removing at index i shifts the next item into i, and the loop then
							// increments i, so that item waits until the next pass.
							myLocalWorkItemQueue.Remove(workItem);
							myLog.Debug("Main Loop: After remove workitem");

						}
						else if(workItem.Status == WorkItemStatus.Error)								
						{
							myLog.Error(workItem.GetType().Name+" WorkItem ERROR. Removing from queue...");
							workItem.OnWorkItemStatusChanged -= new WorkItem.WorkItemStatusEventHandler(workItem_OnWorkItemStatusChanged);
							myLocalWorkItemQueue.Remove(workItem);
						}//if done or error


						// Monitor.Exit must pair with the TryEnter above; the catch below releases
						// whatever is still held if a step throws.
						Monitor.Exit(workItem);
						workItem = null;
					}//foreach workitem

					Monitor.Exit(myWorkItemQueue.SyncRoot);
					///////////////////////////////
					// UnLock For WorkItem
					///////////////////////////////



					//Fire a queue change event
					myLog.Debug("Main Loop: Before fire queue change");
					FireQueueChangeEvent();
					myLog.Debug("Main Loop: After fire queue change");

				}//try
				catch(Exception ex)
				{


					// Exit throws when this thread does not hold the lock, or when workItem is
					// null; both are swallowed so the loop keeps running.
					try
					{
						Monitor.Exit(workItem);
					}
					catch
					{}

					try
					{
						Monitor.Exit(myWorkItemQueue.SyncRoot);
					}
					catch
					{}

					workItem = null; //if exception occured, make sure all variables are clean 

					myLog.Error("Main DWM loop error", ex);
					// The pause keeps a repeating error from filling the log in a tight loop.
					Thread.Sleep(QUEUE_WAKEUP_INTERVAL);
				}
			}

		}//public void ExecAll()


		public void CancelWorkItem(Guid workItemId)
		{
			myLog.Debug("CancelWorkItem: Before lock");
			lock(myWorkItemQueue.SyncRoot)
			{// go through the queue and cancel execution
				foreach(WorkItem workItem in myWorkItemQueue)
				{
					if(workItem.WorkItemId == workItemId)
					{
						workItem.CancelWorkItemExecution("By User");
						break;
					}
				}//foreach
			}//lock


			myLog.Debug("CancelWorkItem: Before fire");
			FireQueueChangeEvent();

			myLog.Debug("CancelWorkItem: Done");
		}

		#endregion

		#region Event methods

		protected void FireQueueChangeEvent()
		{
			try
			{
				if(OnQueueChange != null)
				{
					// Each handler is called separately so one that throws does not stop the
					// others.
					Delegate[] delegates = OnQueueChange.GetInvocationList();
					foreach(Delegate del in delegates)
					{
						QueueChangeEventHandler dEvHandler = (QueueChangeEventHandler)del;
						EventArgs e = new EventArgs();

						try
						{
							// Controls created on another thread are reached through BeginInvoke,
							// which queues the call on the UI thread and does not wait for it.
							if(dEvHandler.Target is Control)
							{
								Control target = dEvHandler.Target as Control;
								if (target != null && !target.IsDisposed &&
									target.InvokeRequired)
								
								{
									target.BeginInvoke(dEvHandler, new object[] { this, e });
									continue;
								}// modeless dialog
							}// GUI Control
							dEvHandler(this, e);
		
						}//try every delegate
						catch(Exception delegateError)
						{
							myLog.Error("QueueChange delegate failed.", delegateError);
						}
					}//foreach delegate
				}//if has delegates
			}//try
			catch
			{
				// should never happen, but just in case
			}
		}//FireQueueChangeEvent

		protected void FireQueueOverflowEvent()
		{
			if(OnQueueOverflow != null)
			{
				EventArgs e = new EventArgs();	

				// Target is the last handler added, and BeginInvoke sends the whole delegate, so
				// every handler then runs on that control's thread.
				if(OnQueueOverflow.Target is Control)
				{
					Control target = OnQueueOverflow.Target as Control;
					target.BeginInvoke(OnQueueOverflow, new object[] { this, e });
				}
				else
					OnQueueOverflow(this, e);
			}
		}//FireQueueOverflowEvent

		#endregion


		#region Method used to count simultaneous tasks---------

		private void workItem_OnWorkItemStatusChanged(object sender, WorkItemEventArgs e)
		{
			myLog.Debug("Change for:"+sender.GetHashCode());
			myLog.Debug(sender.GetType().Name+" Prev: "+e.PreviousStatus);
			myLog.Debug(sender.GetType().Name+" Curr: "+e.CurrentStatus);			
			UpdateExecutingItemsCount(e.PreviousStatus, e.CurrentStatus);
			myLog.Debug("Finish Change for:"+sender.GetHashCode());
		}

		/// <summary>
		/// Updates active workitem counter.
		/// </summary>
		private void UpdateExecutingItemsCount(WorkItemStatus prevStatus, WorkItemStatus currStatus)
		{
			//If current status is complete, decrement count

			switch(currStatus)
			{
				case WorkItemStatus.Complete:
					if(prevStatus == WorkItemStatus.Executing ||
						prevStatus == WorkItemStatus.Retrying)
						DecrementActiveItmCount();
					break;

				case WorkItemStatus.Canceled:
					if(prevStatus == WorkItemStatus.Executing ||
						prevStatus == WorkItemStatus.Retrying)
						DecrementActiveItmCount();
					break;

				case WorkItemStatus.Error:
					if(prevStatus == WorkItemStatus.Executing ||
						prevStatus == WorkItemStatus.Retrying)
						DecrementActiveItmCount();
					break;

				case WorkItemStatus.Suspended:
				case WorkItemStatus.Pending:
				case WorkItemStatus.RetryPending:
					if(prevStatus == WorkItemStatus.Executing ||
						prevStatus == WorkItemStatus.Retrying)
						DecrementActiveItmCount();
					break;

				case WorkItemStatus.Executing:
					if(prevStatus == WorkItemStatus.Executing ||
						prevStatus == WorkItemStatus.Retrying)
						break;
					else
						IncrementActiveItmCount();
					break;

				case WorkItemStatus.Retrying:
					if(prevStatus == WorkItemStatus.Executing ||
						prevStatus == WorkItemStatus.Retrying)
						break;
					else
						IncrementActiveItmCount();
					break;
			}//switch current status
		}//private void UpdateExecutingItemsCount(WorkItemStatus prevStatus, WorkItemStatus currStatus)

		#endregion// Method used to count simultaneous tasks---------
	
		#region Emergency stuff

		public void CancelAllWorkItems()
		{
			try
			{
				// go through the queue and cancel execution
				myLog.Debug("Start cancel all");
				lock(myWorkItemQueue.SyncRoot)
				{
					foreach(WorkItem workItem in myWorkItemQueue)
					{
						workItem.CancelWorkItemExecution("Cancel All");
					}//foreach
				}//lock

				myLog.Debug("Finished cancelling all");
			}//try
			catch(Exception ex)
			{
				myLog.Error("CancelAllWorkItems error. ", ex);
			}
		}//public void CancelAllWorkItems()

		#endregion// Emergency stuff

	}
}

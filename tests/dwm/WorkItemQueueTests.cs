/*
 * Tests of WorkItemQueue driven through FuncItem, a work item whose body is a delegate. Most tests
 * add items and block on their completion or failure events through RunToEnd. The queue runs items
 * on its own threads, so the tests use gates, polling and short sleeps before they check state.
 * Several tests cap MaxConcurrentWorkItemCount at 1 and park a gated item in the only slot, so
 * that later items stay Pending while the test orders or cancels them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using org.fentetix.lorretix.dwm;
using org.fentetix.lorretix.exceptions;
using Xunit;

namespace Backend.Tests.dwm
{
    /// <summary>A caller's own work item: runs a delegate.</summary>
    class FuncItem : WorkItem
    {
        /// <summary>
        /// Called on the queue's thread each time the item runs; any value it returns becomes the
        /// event's Result, and any exception it throws is what the queue's retry and failure
        /// handling sees.
        /// </summary>
        readonly Func<object> myBody;
        /// <summary>
        /// When true, the body first moves the item to Executing itself, so the tests also cover a
        /// status change reported from inside a run.
        /// </summary>
        public bool ReportsExecuting;
        public FuncItem(uint priority, uint maxRetries, Func<object> body) : base(priority, maxRetries, 0) { myBody = body; }
        protected override object ExecWorkItem()
        {
            if (ReportsExecuting) ChangeStatus(WorkItemStatus.Executing);
            return myBody();
        }
    }

    public class WorkItemQueueTests
    {
        /// <summary>
        /// The handlers are attached before AddWorkItem, so an item that ends at once still
        /// signals. The result is the args of whichever of complete or failed fires. The test fails
        /// if neither fires within ms.
        /// </summary>
        static WorkItemEventArgs RunToEnd(WorkItemQueue queue, WorkItem item, int ms = 10000)
        {
            WorkItemEventArgs result = null;
            var done = new ManualResetEvent(false);
            item.OnWorkItemComplete += (s, e) => { result = e; done.Set(); };
            item.OnWorkItemFailed += (s, e) => { result = e; done.Set(); };
            queue.AddWorkItem(item);
            Assert.True(done.WaitOne(ms), "work item did not end");
            return result;
        }

        /// <summary>Status changes reach the queue's count asynchronously; wait until the first item holds its slot.</summary>
        static void WaitForOneRunning(WorkItemQueue queue)
        {
            // Polls every 20 ms for up to 10 s. The assert after the loop turns a timeout into a
            // clear failure.
            var until = DateTime.Now.AddSeconds(10);
            while (queue.ConcurrentWorkItemCount != 1 && DateTime.Now < until) Thread.Sleep(20);
            Assert.Equal(1u, queue.ConcurrentWorkItemCount);
        }

        /// <summary>
        /// Set only by StaticCompleteHandler, to check that a static method works as an event
        /// handler.
        /// </summary>
        static readonly ManualResetEvent StaticHandlerCalled = new ManualResetEvent(false);
        static void StaticCompleteHandler(object sender, WorkItemEventArgs e) { StaticHandlerCalled.Set(); }

        [Fact]
        public void ItemCompletesWithItsResult()
        {
            var queue = new WorkItemQueue();
            var item = new FuncItem(5, 0, () => "done");
            item.OnWorkItemComplete += StaticCompleteHandler;
            var e = RunToEnd(queue, item);
            Assert.Equal("done", e.Result);
            Assert.Equal(WorkItemStatus.Complete, e.CurrentStatus);
            Assert.True(StaticHandlerCalled.WaitOne(5000));
        }

        [Fact]
        public void MoreThan26ItemsInTurnAllComplete()
        {
            var queue = new WorkItemQueue();
            for (int i = 0; i < 30; i++)
            {
                // Thirty items run one after another, each changing its own status to Executing,
                // and every one must still complete.
                var e = RunToEnd(queue, new FuncItem(5, 0, () => i) { ReportsExecuting = true }, 5000);
                Assert.Equal(WorkItemStatus.Complete, e.CurrentStatus);
            }
            // An item put back to Pending during its run gives back its slot, then runs again.
            FuncItem again = null;
            int runs = 0;
            // On the first run the body puts its own item back to Pending and returns 1. The item
            // then runs a second time and returns 2, which is the Result that must arrive.
            again = new FuncItem(5, 0, () => { if (++runs == 1) again.ChangeStatus(WorkItemStatus.Pending); return runs; });
            Assert.Equal(2, RunToEnd(queue, again).Result);
            // After the wait, the count must be back to 0, meaning the re-queued item gave back
            // its slot and did not keep a second one.
            Thread.Sleep(300);
            Assert.Equal(0u, queue.ConcurrentWorkItemCount);
        }

        [Fact]
        public void FailingItemRetriesUpToMaxRetriesThenFails()
        {
            var queue = new WorkItemQueue();
            int runs = 0;
            // maxRetries 2 means one run plus two retries, so the body runs 3 times. ErrorDescr
            // carries the exception's message.
            var e = RunToEnd(queue, new FuncItem(5, 2, () => { Interlocked.Increment(ref runs); throw new InvalidOperationException("boom"); }));
            Assert.Equal(WorkItemStatus.Error, e.CurrentStatus);
            Assert.Equal(3, runs);
            Assert.Equal("boom", e.ErrorDescr);

            // A network error is retried and then fails too, it does not complete.
            var web = RunToEnd(queue, new FuncItem(5, 1, () => { throw new System.Net.WebException("down"); }));
            Assert.Equal(WorkItemStatus.Error, web.CurrentStatus);
            Assert.IsType<System.Net.WebException>(web.Exception);
        }

        [Fact]
        public void CredentialErrorsFailWithoutRetry()
        {
            var queue = new WorkItemQueue();
            int runs = 0;
            // Even with maxRetries 3, InvalidPasswordException must stop the item after its single
            // run.
            var e = RunToEnd(queue, new FuncItem(5, 3, () => { runs++; throw new InvalidPasswordException("bad password"); }));
            Assert.Equal(WorkItemStatus.Error, e.CurrentStatus);
            Assert.IsType<InvalidPasswordException>(e.Exception);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void ItemRunningPastItsTimeoutFails()
        {
            var queue = new WorkItemQueue();
            // The body sleeps 4000 ms, well past the Timeout of 500, so the queue must fail the
            // item with the Timeout error code rather than wait for it.
            var item = new FuncItem(5, 0, () => { Thread.Sleep(4000); return null; });
            item.Timeout = 500;
            var e = RunToEnd(queue, item);
            Assert.Equal(WorkItemStatus.Error, e.CurrentStatus);
            Assert.Equal(WorkItemErrorCode.Timeout, ((WorkItemException)e.Exception).ErrorCode);
        }

        [Fact]
        public void HigherPriorityRunsFirst()
        {
            var queue = new WorkItemQueue();
            var order = new List<string>();
            var gate = new ManualResetEvent(false);
            var blocker = new FuncItem(5, 0, () => { gate.WaitOne(); return null; });
            // With a single slot held by the gated blocker, low and high both wait in the queue,
            // so the order they run in comes from priority alone. Priority 9 must run before
            // priority 2.
            queue.MaxConcurrentWorkItemCount = 1;
            queue.AddWorkItem(blocker);
            WaitForOneRunning(queue);
            var low = new FuncItem(2, 0, () => { lock (order) order.Add("low"); return null; });
            var high = new FuncItem(9, 0, () => { lock (order) order.Add("high"); return null; });
            var done = new CountdownEvent(2);
            low.OnWorkItemComplete += (s, e) => done.Signal();
            high.OnWorkItemComplete += (s, e) => done.Signal();
            queue.AddWorkItem(low);
            queue.AddWorkItem(high);
            gate.Set();
            Assert.True(done.Wait(10000));
            Assert.Equal(new[] { "high", "low" }, order.ToArray());
        }

        [Fact]
        public void DuplicateKeyIsRefusedAndEventsFire()
        {
            var queue = new WorkItemQueue();
            int changes = 0;
            queue.OnQueueChange += (s, e) => Interlocked.Increment(ref changes);
            var gate = new ManualResetEvent(false);
            // The first item stays inside its body until the gate opens, so it is still in the
            // queue when the second item with the same key "k" is added and refused.
            var first = new FuncItem(5, 0, () => { gate.WaitOne(); return null; }) { Key = "k" };
            var second = new FuncItem(5, 0, () => null) { Key = "k" };
            queue.AddWorkItem(first);
            queue.AddWorkItem(second);
            Assert.Equal(1, queue.WorkItemCount);
            Assert.True(changes > 0);

            bool overflow = false;
            queue.OnQueueOverflow += (s, e) => overflow = true;
            // With one item already in the queue and a cap of 1, the next add must both raise
            // OnQueueOverflow and throw. The gate is opened last so the first item's thread can
            // finish.
            queue.MaxQueueCount = 1;
            Assert.Throws<WorkItemException>(() => queue.AddWorkItem(new FuncItem(5, 0, () => null)));
            Assert.True(overflow);
            gate.Set();
        }

        [Fact]
        public void CancelOneAndCancelAll()
        {
            var queue = new WorkItemQueue();
            queue.MaxConcurrentWorkItemCount = 1;
            var gate = new ManualResetEvent(false);
            queue.AddWorkItem(new FuncItem(5, 0, () => { gate.WaitOne(); return null; }));
            WaitForOneRunning(queue);
            var a = new FuncItem(5, 0, () => null);
            var b = new FuncItem(5, 0, () => null);
            var c = new FuncItem(5, 0, () => null);
            var canceled = new List<WorkItem>();
            foreach (var wi in new[] { a, b, c })
            {
                // The copy gives each handler its own item to record.
                var item = wi;
                item.OnWorkItemStatusChanged += (s, e) => { if (e.CurrentStatus == WorkItemStatus.Canceled) lock (canceled) canceled.Add(item); };
                queue.AddWorkItem(item);
            }
            // a, b and c are Pending behind the blocker, so the cancels act on queued items.
            // Cancelling a must leave b untouched.
            queue.CancelWorkItem(a.WorkItemId);
            Assert.Equal(WorkItemStatus.Canceled, a.Status);
            Assert.Equal(WorkItemStatus.Pending, b.Status);
            queue.CancelAllWorkItems();
            Assert.Equal(WorkItemStatus.Canceled, b.Status);
            Assert.Equal(WorkItemStatus.Canceled, c.Status);
            gate.Set();
            // Canceled events may arrive on other threads, so the test waits before it counts the
            // three.
            Thread.Sleep(500);
            lock (canceled) Assert.Equal(3, canceled.Count);
        }
    }
}

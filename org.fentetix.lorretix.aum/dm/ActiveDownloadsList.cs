/*
 * Wraps an ArrayList so it holds only ActiveDownload entries and exposes it as an ICollection.
 * Reads, counts, copies and enumeration all pass straight to the inner list. There is no internal
 * locking, so callers that share it must lock SyncRoot.
 */
using System;
using System.Collections;
using System.Reflection;
using log4net;

namespace org.fentetix.lorretix.aum.dm {
	[Serializable()]
	public class ActiveDownloadsList : ICollection {
		private static readonly ILog myLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The starting capacity of 3 grows automatically as entries are added.
		/// </summary>
		private ArrayList myList = new ArrayList(3);
		
		/// <summary>
		/// An index outside 0..Count-1 throws ArgumentOutOfRangeException from the ArrayList.
		/// </summary>
		public ActiveDownload this[int index] {
			get {
				return (ActiveDownload)myList[index];
			}
		}
		
		#region ICollection Members

		public bool IsSynchronized {
			get {
				return false;
			}
		}

		public int Count {
			get {
				return myList.Count;
			}
		}

		public void CopyTo(Array array, int index) {
			myList.CopyTo(array, index);
		}

		/// <summary>
		/// Returns the wrapper itself, so callers lock on this object.
		/// </summary>
		public object SyncRoot {
			get {
				return this;
			}
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator() {
			return myList.GetEnumerator();
		}

		#endregion

		public void Add(ActiveDownload newEntry) {
			myList.Add(newEntry);
		}

		/// <summary>
		/// ArrayList.Remove drops only the first matching entry and does nothing if none matches.
		/// </summary>
		public void Remove(ActiveDownload delEntry) {
			myList.Remove(delEntry);
		}
		

		public void Clear() {
			myList.Clear();
		}

		public bool Contains(ActiveDownload findEntry) {
			return myList.Contains(findEntry);
		}
	}
}

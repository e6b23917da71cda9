using System;
using System.Collections;
//
//  LORRETIX.AUM.DeploymentManager.ManifestLinkList
//
namespace org.fentetix.lorretix.aum.dm
{
    /// <summary>Provides an easy list of manifest links.  Handles its own XML serialization.</summary>
    public class ManifestLinkList: ICollection
	{
        /// <summary>ManifestLink - the manifest link sought.</summary>
        /// <param name="index">int - index to retrieve the manifest link from.</param>
        /// <returns>ManifestLink - the manifest link stored in this list at the sought index.</returns>
        public ManifestLink this[int index]  
        {
            get  
            {
                // XmlSerializer uses this indexer and Add(ManifestLink) to read and write the
                // list. An index out of range throws ArgumentOutOfRangeException.
                return (ManifestLink)this.myList[index];
            }
        }
        /// <summary>bool - flag, always false, but here because it's part of ICollection.</summary>
        public bool IsSynchronized
        {
            get
            {
                // The inner ArrayList is never a synchronized wrapper, so this is always false.
                return this.myList.IsSynchronized;
            }
        }
        /// <summary>int - the number of items in this collection.</summary>
		public int Count
        {
            get
            {
                return this.myList.Count;
            }
        }
        /// <summary>Copies the manifest list to an array.  Provided for ICollection interface.</summary>
        /// <param name="array">Array - to copy this collection to.</param>
        /// <param name="index">int - at which index to start copying to the array.</param>
        public void CopyTo(Array array, int index)
        {
            this.myList.CopyTo(array, index);
        }
        /// <summary>object - for locking this collection, provided for ICollection interface.</summary>
        public object SyncRoot
        {
            get
            {
                // Locking callers must use this wrapper object, not the inner list.
                return this;
            }
        }
        /// <summary>Returns an enumerator of this collection.</summary>
		/// <returns>IEnumerator - the enumerator of this collection.</returns>
		public IEnumerator GetEnumerator()
        {
            return this.myList.GetEnumerator();
        }
        /// <summary>Adds a new manifest link to this collection.</summary>
        /// <param name="newManifest">ManifestLink - the new manifest link to add.</param>
        public void Add(ManifestLink newManifest)
        {
            // Null links and duplicates are accepted. Insertion order sets the order that
            // getCurrentManifest searches.
            this.myList.Add(newManifest);
        }
        /// <summary>
        /// A capacity of 3 is only a starting size. The list grows as links are added.
        /// </summary>
        private ArrayList myList = new ArrayList(3);
	}
}

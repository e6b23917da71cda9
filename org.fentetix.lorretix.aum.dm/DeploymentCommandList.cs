using System;
using System.Xml.Serialization;
using System.Collections;
//
//  LORRETIX.AUM.DeploymentManager.DeploymentXmlTypes
//
namespace org.fentetix.lorretix.aum.dm
{
    ///<summary>This class provides an easy collection of DeploymentCommands, allows serialization/deserialization using only the DeploymentCommandList class itself.</summary>
    [Serializable]
    public class DeploymentCommandList: ICollection
    {
        #region ICollection Members
        /// <summary>DeploymentCommand - a command of this list.</summary>
        /// <param name="index">int - index to retrieve.</param>
        public DeploymentCommand this[int index]  
        {
            get  
            {
                // XmlSerializer handles an ICollection through this int indexer and the Add method
                // below. Removing either stops the list from serializing. An index out of range
                // throws ArgumentOutOfRangeException.
                return (DeploymentCommand)this.myList[index];
            }
        }
        /// <summary>Returns a flag indicating thread safety for this collection.</summary>
        public bool IsSynchronized
        {
            get
            {
                // The ArrayList is a plain one, never a synchronized wrapper, so this is false.
                return this.myList.IsSynchronized;
            }
        }
        /// <summary>Retrieves the number of items in this list.</summary>
        public int Count
        {
            get
            {
                return this.myList.Count;
            }
        }
        /// <summary>Copies this collection to an array.</summary>
        /// <param name="array">Array - array to copy collection to.</param>
        /// <param name="index">int - the index to copy this collection starting at.</param>
        public void CopyTo(Array array, int index)
        {
            this.myList.CopyTo(array, index);
        }
        /// <summary>Returns the lock object for synchronzing this method.</summary>
        public object SyncRoot
        {
            get
            {
                // Callers that lock must lock on this wrapper object, not on the inner list.
                return this;
            }
        }
        /// <summary>Returns an enumerator for iterating over this collection.</summary>
        /// <returns>IEnumerator - the enumerator for this collection.</returns>
        public IEnumerator GetEnumerator()
        {
            return this.myList.GetEnumerator();
        }
        #endregion
        #region Public Operations
        /// <summary>Adds a new command to this list.</summary>
        /// <param name="newCommand">DeploymentCommand - the command to add.</param>
        public void Add(DeploymentCommand newCommand)
        {
            // Null entries and duplicate commands are accepted. Commands keep insertion order,
            // which is the order the manifest lists them.
            this.myList.Add(newCommand);
        }
        /// <summary>Looks to see whether there is a command of a certain type in this collection.</summary>
        /// <param name="findCommand">DeploymentCommand - the command to search for.</param>
        /// <returns>bool - true if the command is in this list, false otherwise.</returns>
        public bool Contains(DeploymentCommand findCommand)
        {
            // Matching uses Equals. Unless a subclass overrides it, only the same instance
            // matches, not another command of the same type.
            return this.myList.Contains(findCommand);
        }
        #endregion
        #region Private Members
		/// <summary>The list of commands in this list.</summary>
		private ArrayList myList = new ArrayList(3);
        #endregion
    }
}

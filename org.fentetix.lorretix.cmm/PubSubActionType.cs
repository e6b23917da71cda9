using System;

namespace org.fentetix.lorretix.cmm
{
    /// <summary>
    /// Summary description for ProvisioningActionTypes.
    ///  
    /// If we need to add more, we can write a method to do explicit castings like e.g. 
    /// to convert Int32 to ProvisioningActionTypes. :-)
    /// </summary>
    public enum PubSubActionType
    {
        //Subscription
        Subscribe,
        /// <summary>
        /// Values are implicit and follow declaration order, so inserting a member renumbers every
        /// one after it.
        /// </summary>
        Unsubscribe,

        //Publish
        PublishNodeNotExist,
        PublishNodeChanged,
        PublishNodeLastModifiedChanged,
        PublishNodeRemoveCommited,

        //Get
        GetMemberList
    }
}

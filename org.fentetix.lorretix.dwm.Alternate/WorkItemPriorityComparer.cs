/*
 * Orders WorkItems for sorting: higher Priority first, and for equal priority the earlier
 * TimeCreated first.
 */
using System;
using System.Collections;


namespace org.fentetix.lorretix.dwm
{
    public class WorkItemPriorityComparer : IComparer
    {
        #region IComparer Members

        /// <summary>
        /// Both arguments are cast to WorkItem, so any other type throws InvalidCastException.
        /// </summary>
        int IComparer.Compare(object x, object y)
        {
            int result = 0;

            // Priorities are subtracted as y minus x: x at 8 and y at 3 gives -5, so x sorts
            // first; equal priorities fall back to creation time.
            if (Convert.ToInt32(((WorkItem)y).Priority) - Convert.ToInt32(((WorkItem)x).Priority) == 0)
            {
                //sort by created time ascending
                if (((WorkItem)y).TimeCreated > ((WorkItem)x).TimeCreated)
                {
                    result = -1;
                }
                if (((WorkItem)y).TimeCreated < ((WorkItem)x).TimeCreated)
                {
                    result = 1;
                }
                if (((WorkItem)y).TimeCreated == ((WorkItem)x).TimeCreated)
                {
                    result = 0;
                }
            }
            else
            {
                //sort by priority descending
                result = Convert.ToInt32(((WorkItem)y).Priority) - Convert.ToInt32(((WorkItem)x).Priority);
            }

            return result;
        }
        #endregion
    }
}

/*
 * Orders WorkItem objects for a non-generic sort so that higher Priority comes first, and among
 * equal priorities the earlier TimeCreated comes first.
 */
namespace org.fentetix.lorretix.dwm {

using System;
using System.Collections;

	public class WorkItemPriorityComparer : IComparer
	{
		int IComparer.Compare( Object x, Object y )
		{
			int result = 0;

			// Priorities are subtracted y minus x, so x=8 and y=5 give -3, which puts x ahead of
			// y.
			if( Convert.ToInt32(((org.fentetix.lorretix.dwm.WorkItem)y).Priority) 
				- Convert.ToInt32(((org.fentetix.lorretix.dwm.WorkItem)x).Priority) == 0 ) {
				// On a tie, x created before y returns -1 and x sorts first; equal creation times
				// return 0.
				if( ((org.fentetix.lorretix.dwm.WorkItem)y).TimeCreated > ((org.fentetix.lorretix.dwm.WorkItem)x).TimeCreated ) {
					result = -1;
				}
				if( ((org.fentetix.lorretix.dwm.WorkItem)y).TimeCreated < ((org.fentetix.lorretix.dwm.WorkItem)x).TimeCreated ) {
					result = 1;
				}
				if( ((org.fentetix.lorretix.dwm.WorkItem)y).TimeCreated == ((org.fentetix.lorretix.dwm.WorkItem)x).TimeCreated ) {
					result = 0;
				}
			}
			else {
				result = Convert.ToInt32(((org.fentetix.lorretix.dwm.WorkItem)y).Priority) 
					- Convert.ToInt32(((org.fentetix.lorretix.dwm.WorkItem)x).Priority);
			}
			return result;
		}
	}

}

/*
 * Orders list-view rows that carry an InstalledFileInfo in their Tag. It picks the field to
 * compare by the column header text and reverses the order when sorting descending.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace org.fentetix.lorretix.aum.diagnostics
{
	public class InstalledFilesLVComparer : IComparer
	{
		private string myColumnName = null;
		private bool myIsAscending = true;

		public InstalledFilesLVComparer(string column, bool ascending)
		{
			myColumnName = column;
			myIsAscending = ascending;
		}
		
		/// <summary>
		/// Both items must be ListViewItem objects whose Tag is an InstalledFileInfo, or the casts
		/// throw, and a column name outside the seven cases throws ArgumentException. Filename
		/// compares ignoring case, while Hash and Matches compare text as it stands, so Matches
		/// sorts its True, True * and N/a values as plain strings.
		/// </summary>
		public int Compare(Object x, Object y)
		{
			ListViewItem itemX                         = (ListViewItem)x;
			ListViewItem itemY                         = (ListViewItem)y;
			InstalledFileInfo fiX                      = (InstalledFileInfo)itemX.Tag;
			InstalledFileInfo fiY                      = (InstalledFileInfo)itemY.Tag;

			int compareResult;
			switch(myColumnName)
			{
				case "Filename":
					compareResult = String.Compare(fiX.Name, fiY.Name, true);
					break;

				case "Hash":
					compareResult = String.Compare(fiX.Hash, fiY.Hash);
					break;

				case "Matches":
					compareResult = String.Compare(fiX.getMatchesString(), fiY.getMatchesString());
					break;

				case "Size":
					compareResult = fiX.FileSize.CompareTo(fiY.FileSize);
					break;

				case "Version":
					compareResult = fiX.FileVersion.CompareTo(fiY.FileVersion);
					break;

				case "Date Created":
					compareResult = fiX.CreationTime.CompareTo(fiY.CreationTime);
					break;

				case "Date Modified":
					compareResult = fiX.LastModificationTime.CompareTo(fiY.LastModificationTime);
					break;

				default:
					throw new ArgumentException("Unknown column name " + myColumnName);
				
			}


			if (myIsAscending)
			{
				return compareResult;
			}
			else
			{
				// Descending order negates the result: for sizes 10 and 20 the result -1 becomes
				// 1, and the larger file comes first.
				return -compareResult;
			}
		}
		

		public string ColumnName
		{
			get
			{
				return myColumnName;
			}
			set
			{
				myColumnName = value;
			}
		}

		public bool IsAscending
		{
			get
			{
				return myIsAscending;
			}
			set
			{
				myIsAscending = value;
			}
		}
	}
}

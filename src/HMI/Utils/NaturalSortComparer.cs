/*
 * Compares strings so that embedded numbers sort by value, putting "item2" before "item10". Each
 * string is split into text and digit runs, which are cached per string in table until Dispose
 * clears it. The parts are then compared one by one.
 */
using System;
using System.Collections.Generic;

namespace HMI.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    /// <summary>
	/// Natural sort comparer
	/// </summary>
	public class NaturalSortComparer<T> : IComparer<string>, IDisposable
	{
		private bool isAscending;
		private Dictionary<string, string[]> table = new Dictionary<string, string[]>();

		/// <summary>
		/// Constructor
		/// </summary>
		public NaturalSortComparer(bool inAscendingOrder = true)
		{
			this.isAscending = inAscendingOrder;
		}

        #region IComparer<string> Members

		/// <summary>
		/// Compare x and y based on the IComparer rules of less than zero, zero or larger than zero
		/// </summary>
		int IComparer<string>.Compare(string x, string y)
		{

            if (x == y) return 0;
 
 			string[] x1, y1;
 			if (!this.table.TryGetValue(x, out x1))
			{
				// Spaces are removed, and the capture group keeps digit runs in the split result:
				// "ab12c" gives "ab", "12", "c".
				x1 = Regex.Split(x.Replace(" ", ""), "([0-9]+)");
 				this.table.Add(x, x1);
			}

 			if (!this.table.TryGetValue(y, out y1))
			{
                y1 = Regex.Split(y.Replace(" ", ""), "([0-9]+)");
				this.table.Add(y, y1);
			}
            int returnVal;
 			for (int i = 0; i < x1.Length && i < y1.Length; i++)
			{
				if (x1[i] != y1[i])
				{
					 returnVal = PartCompare(x1[i], y1[i]);
					return this.isAscending ? returnVal : -returnVal;
				}
			}
 			// If all shared parts match, the string with more parts sorts first when ascending:
 			// "a1" splits to "a", "1", "" and sorts before "a".
 			if (y1.Length > x1.Length)
			{
				 returnVal = 1;
			}
			else if (x1.Length > y1.Length)
			{
				returnVal = -1;
			}
			else
			{
				returnVal = 0;
			}
			return this.isAscending ? returnVal : -returnVal;
		}

		private static int PartCompare(string left, string right)
		{
			int x, y;
			// Parts are compared numerically only when both parse as int, so "12" follows "9";
			// otherwise string CompareTo decides.
			if (!int.TryParse(left, out x))
				return left.CompareTo(right);

			if (!int.TryParse(right, out y))
				return left.CompareTo(right);

			return x.CompareTo(y);
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// IDispose
		/// </summary>
		public void Dispose()
		{
			this.table.Clear();
			this.table = null;
		}

		#endregion
	}
}

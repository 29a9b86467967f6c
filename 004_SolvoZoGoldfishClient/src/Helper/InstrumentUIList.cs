using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.Helper
{
	/// <summary>
	/// A List does not raise change events itself, so bound views see additions only after
	/// ChangeComplete.
	/// </summary>
	class InstrumentUIList : List<UserControl>, INotifyCollectionChanged
	{

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		/// <summary>
		/// Call when all file import and instrument updating is complete as it is slow to sort list after every addition.
		/// </summary>
		public void ChangeComplete()
		{
			// Sort uses the default comparer, so the controls must implement IComparable, or Sort
			// throws.
			Sort();
			if (CollectionChanged != null)
			{
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
		}

	}
}

/*
 * Wraps a List<T> behind read-only indexing and enumeration, so items change only through Add and
 * Remove, and each change notifies subscribers with the item and its index.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A list that raises ItemAdded after an item goes in and ItemRemoved after one comes out.
/// </summary>
public class ObservableList<T> : IEnumerable<T>
{
	public class ListChangedEventArgs : EventArgs
	{
		public readonly T item;
		public readonly int index;

		public ListChangedEventArgs(T item, int index)
		{
			this.item = item;
			this.index = index;
		}
	}

	private readonly List<T> items = new List<T>();

	public event EventHandler<ListChangedEventArgs> ItemAdded;
	public event EventHandler<ListChangedEventArgs> ItemRemoved;

	public int Count { get { return items.Count; } }

	public T this[int index] { get { return items[index]; } }

	public void Add(T item)
	{
		items.Add(item);
		// Add appends, so the reported index is the last one: adding to a list of 3 items reports
		// index 3.
		if (ItemAdded != null) ItemAdded(this, new ListChangedEventArgs(item, items.Count - 1));
	}

	public bool Remove(T item)
	{
		// Only the first equal item goes, and its index is where it sat before removal; a missing
		// item returns false and raises no event.
		int index = items.IndexOf(item);
		if (index < 0) return false;
		items.RemoveAt(index);
		if (ItemRemoved != null) ItemRemoved(this, new ListChangedEventArgs(item, index));
		return true;
	}

	public List<T>.Enumerator GetEnumerator() { return items.GetEnumerator(); }
	IEnumerator<T> IEnumerable<T>.GetEnumerator() { return items.GetEnumerator(); }
	IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
}

/*
 * Keeps a binary min-heap in a list, where slot i has children at 2i+1 and 2i+2. Add sifts a new
 * item up and Pop sifts the moved last item down. Every move goes through Place, so each queued
 * item's Index matches its slot.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A binary min-heap: Pop returns the smallest item by CompareTo. Each item's Index holds its
/// place in the heap while it is queued.
/// </summary>
public class PriorityQueue<T> where T : IComparable<T>, IIndexable
{
	private readonly List<T> heap = new List<T>();

	public int Count { get { return heap.Count; } }

	public bool empty { get { return heap.Count == 0; } }

	public void Clear()
	{
		heap.Clear();
	}

	public void Add(T item)
	{
		heap.Add(item);
		item.Index = heap.Count - 1;
		Up(heap.Count - 1);
	}

	public T Pop()
	{
		T top = heap[0];
		int last = heap.Count - 1;
		// Pop needs a non-empty queue, since heap[0] throws on an empty list. The last item fills
		// the root before it is removed, so a lone item overwrites itself and is then dropped.
		Place(heap[last], 0);
		heap.RemoveAt(last);
		if (heap.Count > 0) Down(0);
		return top;
	}

	private void Up(int i)
	{
		while (i > 0)
		{
			int parent = (i - 1) / 2;
			if (heap[i].CompareTo(heap[parent]) >= 0) break;
			Swap(i, parent);
			i = parent;
		}
	}

	private void Down(int i)
	{
		for (;;)
		{
			int l = 2 * i + 1, r = l + 1, least = i;
			if (l < heap.Count && heap[l].CompareTo(heap[least]) < 0) least = l;
			if (r < heap.Count && heap[r].CompareTo(heap[least]) < 0) least = r;
			if (least == i) return;
			Swap(i, least);
			i = least;
		}
	}

	private void Swap(int a, int b)
	{
		T t = heap[a];
		Place(heap[b], a);
		Place(t, b);
	}

	private void Place(T item, int i)
	{
		heap[i] = item;
		item.Index = i;
	}
}

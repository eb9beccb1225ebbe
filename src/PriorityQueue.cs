using System.Collections.Generic;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// A min-heap of lane groups on aStarCost + aStarHeuristics, the open set of the GPS search.
	/// </summary>
	public class PriorityQueue
	{
		public List<TrafficLineGroup> heap = new List<TrafficLineGroup>();

		public void Insert(TrafficLineGroup group)
		{
			heap.Add(group);

			int i = heap.Count - 1;
			while (i > 0 && Priority(heap[i]) < Priority(heap[(i - 1) / 2]))
			{
				Swap(i, (i - 1) / 2);
				i = (i - 1) / 2;
			}
		}

		public TrafficLineGroup RemoveRoot()
		{
			TrafficLineGroup root = heap[0];
			heap[0] = heap[heap.Count - 1];
			heap.RemoveAt(heap.Count - 1);
			SiftDown(0);
			return root;
		}

		// Restores the heap after priorities were changed in place.
		public void BuildHeap()
		{
			for (int i = heap.Count / 2 - 1; i >= 0; i--)
			{
				SiftDown(i);
			}
		}

		public void Clear()
		{
			heap.Clear();
		}

		private void SiftDown(int i)
		{
			while (true)
			{
				int smallest = i;
				int left = 2 * i + 1;
				int right = left + 1;

				if (left < heap.Count && Priority(heap[left]) < Priority(heap[smallest]))
				{
					smallest = left;
				}

				if (right < heap.Count && Priority(heap[right]) < Priority(heap[smallest]))
				{
					smallest = right;
				}

				if (smallest == i)
				{
					return;
				}

				Swap(i, smallest);
				i = smallest;
			}
		}

		private void Swap(int a, int b)
		{
			(heap[a], heap[b]) = (heap[b], heap[a]);
		}

		private static float Priority(TrafficLineGroup group)
		{
			return group.aStarCost + group.aStarHeuristics;
		}
	}
}

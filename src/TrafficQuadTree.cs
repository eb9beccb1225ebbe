using System.Collections.Generic;
using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// A quad tree of lane points over x and z, for finding the points in a box.
	/// </summary>
	public class TrafficQuadTree
	{
		private const int Capacity = 4;
		// Stops splitting where many points share one place.
		private const int MaxDepth = 8;

		private readonly Bounds _bounds;
		private readonly int _depth;
		private readonly List<TrafficPointData> _points = new List<TrafficPointData>();
		private TrafficQuadTree[] _children;

		public TrafficQuadTree(Bounds bounds) : this(bounds, 0)
		{
		}

		private TrafficQuadTree(Bounds bounds, int depth)
		{
			_bounds = bounds;
			_depth = depth;
		}

		public bool Insert(TrafficPointData point)
		{
			if (!_bounds.Contains(point.cachedGlobalPosition))
			{
				return false;
			}

			if (_points.Count < Capacity || _depth >= MaxDepth)
			{
				_points.Add(point);
				return true;
			}

			if (_children == null)
			{
				Subdivide();
			}

			for (int i = 0; i < _children.Length; i++)
			{
				if (_children[i].Insert(point))
				{
					return true;
				}
			}

			// A point on this node's edge that rounding leaves out of every child stays here.
			_points.Add(point);
			return true;
		}

		public void QueryRange(Bounds range, ref List<TrafficPointData> result)
		{
			if (!_bounds.Intersects(range))
			{
				return;
			}

			for (int i = 0; i < _points.Count; i++)
			{
				if (range.Contains(_points[i].cachedGlobalPosition))
				{
					result.Add(_points[i]);
				}
			}

			if (_children != null)
			{
				for (int i = 0; i < _children.Length; i++)
				{
					_children[i].QueryRange(range, ref result);
				}
			}
		}

		private void Subdivide()
		{
			Vector3 size = new Vector3(_bounds.size.x * 0.5f, _bounds.size.y, _bounds.size.z * 0.5f);
			_children = new TrafficQuadTree[4];
			for (int i = 0; i < 4; i++)
			{
				Vector3 offset = new Vector3(i % 2 == 0 ? -size.x : size.x, 0f, i < 2 ? -size.z : size.z) * 0.5f;
				_children[i] = new TrafficQuadTree(new Bounds(_bounds.center + offset, size), _depth + 1);
			}
		}
	}
}

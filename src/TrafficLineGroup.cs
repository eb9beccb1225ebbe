using System.Collections.Generic;
using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// One lane: its points in driving order and the lanes it leads into.
	/// </summary>
	public class TrafficLineGroup : MonoBehaviour
	{
		[HideInInspector]
		public int groupId;
		// Lanes of one crossing side are sorted by it.
		public int groupType;
		public CrossroadSide incomingSide;
		public CrossroadSide outgoingSide;
		public TrafficCrossing crossing;
		public float lineWidth = 3f;
		public List<TrafficPointData> points = new List<TrafficPointData>();
		public List<GroupConnection> NextGroups = new List<GroupConnection>();

		[HideInInspector]
		public float lineDistance;
		[HideInInspector]
		public float aStarCost;
		[HideInInspector]
		public float aStarHeuristics;
		[HideInInspector]
		public TrafficLineGroup aStarParent;

		private void Awake()
		{
			groupId = TrafficManager.Instance.trafficGroups.Count;
			TrafficManager.Instance.trafficGroups.Add(this);

			lineDistance = 0f;
			for (int i = 0; i < points.Count; i++)
			{
				points[i].groupId = groupId;
				points[i].pointId = i;
				points[i].cachedGlobalPosition = transform.position + points[i].position;

				if (i > 0)
				{
					// A point holds the length of the transition that leads into it.
					points[i].transitionLength = TransitionLength(points[i - 1].cachedGlobalPosition, points[i].cachedGlobalPosition,
						points[i].transitionType, points[i].curvePoint1, points[i].curvePoint2);
					lineDistance += points[i].transitionLength;
				}
			}
		}

		private void Start()
		{
			// Every group has cached its points in Awake, so the connections can be measured now.
			for (int i = 0; i < NextGroups.Count; i++)
			{
				Vector3 curvePoint = NextGroups[i].curvePoint + transform.position;
				NextGroups[i].transitionLength = TransitionLength(points[points.Count - 1].cachedGlobalPosition,
					NextGroups[i].group.points[0].cachedGlobalPosition, NextGroups[i].transitionType, curvePoint, curvePoint);
				// A group's first point carries the transition of the connection entering it.
				NextGroups[i].group.points[0].transitionLength = NextGroups[i].transitionLength;
			}

			if (TrafficGPS.Instance != null)
			{
				TrafficGPS.Instance.TrafficGPSPointsData.AddRange(points);
			}
		}

		private static float TransitionLength(Vector3 start, Vector3 end, TransitionType type, Vector3 control1, Vector3 control2)
		{
			if (type == TransitionType.Line)
			{
				return Vector3.Distance(start, end);
			}

			// Curves are measured along ten straight pieces.
			float length = 0f;
			Vector3 previous = start;
			for (int i = 1; i <= 10; i++)
			{
				Vector3 next = type == TransitionType.CurveBezier2
					? TrafficUtils.Bezier2(start, end, control1, i / 10f)
					: TrafficUtils.Bezier3(start, end, control1, control2, i / 10f);
				length += Vector3.Distance(previous, next);
				previous = next;
			}

			return length;
		}
	}
}

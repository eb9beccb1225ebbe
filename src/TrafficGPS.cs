/*
 * Turns the vehicle's position and a chosen destination into a lane-level route and the arrows
 * drawn along it. After a level loads, every registered traffic point goes into a quad tree.
 * Searches of that tree find the lane section the vehicle is on and the point nearest a
 * destination. A change of section is staged in temporary fields and committed a frame later by
 * the PathUpdate coroutine. Its StartGroup assignment runs a best-first search over lane groups
 * and rebuilds the point list, the arrow poses and the optional map line. Update keeps the
 * vehicle's projection on its section and places pooled arrow objects, while ArrowsEffect walks a
 * highlight along them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ParkingGame.Gameplay;
using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	public class TrafficGPS : MonoBehaviour
	{
		private static TrafficGPS _instance;

		/// <summary>
		/// Invoked after PathUpdate rebuilds the map line when useMap is set, and when the route
		/// search finds no path.
		/// </summary>
		public Action onPatchChanged;

		/// <summary>
		/// Finds the component in the scene on first use and caches it. It stays null while none
		/// exists, and a destroyed instance compares equal to null, so the next read searches
		/// again.
		/// </summary>
		public static TrafficGPS Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<TrafficGPS>();
				}
				
				return _instance;
			}
		}
		
		/// <summary>
		/// Start of the lane section the vehicle is on, committed by PathUpdate; null when no
		/// section was found.
		/// </summary>
		public TrafficPointData ClosestPoint { get; set; }
		/// <summary>
		/// Fraction of the way from ClosestPoint to the next point, for example 5 units along a
		/// 20-unit transition gives 0.25. It is compared with arrow times to tell which arrows lie
		/// ahead.
		/// </summary>
		public float TimeOnCurve { get; set; }
		public Vector3 ClosestPositionOnRoad { get; set; }
		public TrafficPointData TargetPoint { get; set; }

		public TrafficLineGroup StartGroup
		{
			get => _startGroup;

			set
			{
				// Reassigns when nothing was set or the group changes. It also reassigns when the
				// new group is the target group but the vehicle is already past TargetPoint in it,
				// so the route must loop back to that same group.
				if (_startGroup == null || _startGroup != value || (value == _targetGroup && ClosestPoint != null && TargetPoint != null && ClosestPoint.pointId > TargetPoint.pointId))
				{
					_startGroup = value;

					// Null clears route data and hides arrows; a route is only searched while both
					// a start group and a target group exist.
					if (value == null)
					{
						path.Clear();
						PathPoints.Clear();
						ClearPathArrows();
					}

					if (_targetGroup != null && StartGroup != null)
					{
						GetPathToTarget();
					}
				}
			}
		}

		public bool useMap = false;
		/// <summary>
		/// When set, the search stops the first time it takes the target group out of the open set,
		/// instead of exploring everything reachable for a cheaper arrival.
		/// </summary>
		public bool firstMatchEnds = false;
		
		/// <summary>
		/// Far end of the section that starts at ClosestPoint.
		/// </summary>
		private TrafficPointData _closestNextPoint;
		public TrafficLineGroup _targetGroup;
		public GPSMarker destinationTargetMinimap;
		public GPSMarker destinationTargetMap;

		/// <summary>
		/// Counts only frames where Update got past its early return.
		/// </summary>
		private int _currentFrame = 0;
		private TrafficLineGroup _startGroup;

		public bool drawPath = true;
		/// <summary>
		/// Half the side of the box searched around the vehicle; read only in Awake, so later
		/// changes have no effect.
		/// </summary>
		public float closestPointSearchDistance = 50f;
		/// <summary>
		/// The section search runs on one counted frame in this many; zero makes the modulo in
		/// Update throw.
		/// </summary>
		public int updatePlayerPositionRate = 3;
		/// <summary>
		/// Number of arrow objects created and the most that are shown; also caps how far the
		/// highlight runs past the first arrow ahead.
		/// </summary>
		public int gpsArrowPoosSize = 10;
		public float distanceBetweenArrows = 1f;
		public GameObject arrowPrefab;
		public Material defaultArrowMaterial;
		public Material highlightArrowMaterial;
		private List<Transform> _arrowPool = new List<Transform>();
		private List<Renderer> _arrowPoolRenderers = new List<Renderer>();
		
		/// <summary>
		/// Lane groups from StartGroup to the target group, in driving order.
		/// </summary>
		public List<TrafficLineGroup> path = new List<TrafficLineGroup>();
		public List<Vector3> pathPointsPositions = new List<Vector3>();
		public TrafficQuadTree trafficQuadTree;
		public List<TrafficPointData> TrafficGPSPointsData { get; set; }
		public List<TrafficPointData> PathPoints { get; set; }

		/// <summary>
		/// Shared result buffer for both quad tree queries, cleared before each query.
		/// </summary>
		private List<TrafficPointData> _result = new List<TrafficPointData>();
		/// <summary>
		/// Up to 100 precomputed arrow poses along the route; only the first _currentPathArrowCount
		/// entries are valid.
		/// </summary>
		public GPSArrowData[] pathArrowsPositions;
		private int _currentPathArrowCount;
		private PriorityQueue _openSet = new PriorityQueue();
		private List<TrafficLineGroup> _closedSet = new List<TrafficLineGroup>();
		/// <summary>
		/// Only reset in this class. While true, the section search accepts only sections on the
		/// first two route groups.
		/// </summary>
		public bool isPlayerOnCrossroad = false;
		public bool isPlayerDrivingUpstream = false;

		public Camera minimapCamera;

		/// <summary>
		/// Its size is fixed in Awake; only the center moves.
		/// </summary>
		private Bounds _searchBounds;
		private Bounds _targetSearchBounds;
		private bool _initialized;
		/// <summary>
		/// Result of the latest section search, staged until PathUpdate copies it into ClosestPoint
		/// and _closestNextPoint.
		/// </summary>
		private TrafficPointData _tmpClosestPoint;
		private TrafficPointData _tmpClosestNextPoint;
		/// <summary>
		/// True from the moment a new section is detected until PathUpdate commits it, pausing
		/// Update meanwhile.
		/// </summary>
		private bool _isUpdating;
		/// <summary>
		/// Index into pathArrowsPositions of the arrow currently highlighted.
		/// </summary>
		private int _currentHighlightArrow;

		/// <summary>
		/// GameManager.Instance must exist here. The search box is twice the distance on each axis,
		/// so it reaches closestPointSearchDistance in every direction from its center.
		/// </summary>
		private void Awake()
		{
			TrafficGPSPointsData = new List<TrafficPointData>();
			PathPoints = new List<TrafficPointData>();
			CreateArrowsPool();
			
			_searchBounds = new Bounds();
			_searchBounds.size = new Vector3(closestPointSearchDistance, closestPointSearchDistance,
				closestPointSearchDistance) * 2f;
			_targetSearchBounds = new Bounds();

			GameManager.Instance.LevelLoaded += BuildTrafficQuadTree;
			GameManager.Instance.VehicleLoaded += HandleLevelLoaded;
		}

		/// <summary>
		/// Runs on every vehicle load: drops the old route and arrows, then restarts the highlight
		/// loop.
		/// </summary>
		private void HandleLevelLoaded()
		{
			path.Clear();
			PathPoints.Clear();
			ClearPathArrows();
			isPlayerOnCrossroad = false;
			// Stops a pending PathUpdate and the previous ArrowsEffect loop so only one highlight
			// loop runs per vehicle. Update must not wait any longer for the stopped PathUpdate.
			StopAllCoroutines();
			_isUpdating = false;

			// Adds GPSPlayerCar to the vehicle once; an existing one is kept.
			if (GameManager.Instance.Vehicle != null &&
			    GameManager.Instance.Vehicle.GetComponent<GPSPlayerCar>() == null)
			{
				GameManager.Instance.Vehicle.gameObject.AddComponent<GPSPlayerCar>();
			}

			StartCoroutine(ArrowsEffect());
		}

		/// <summary>
		/// BuildTrafficQuadTree may already have removed itself; removing a handler that is not
		/// subscribed does nothing.
		/// </summary>
		private void OnDestroy()
		{
			GameManager.Instance.LevelLoaded -= BuildTrafficQuadTree;
			GameManager.Instance.VehicleLoaded -= HandleLevelLoaded;
		}

		private void CreateArrowsPool()
		{
			// The pose array is always 100 long, whatever the pool size; pooled objects are
			// parented here and start hidden.
			pathArrowsPositions = new GPSArrowData[100];

			for (int i = 0; i < gpsArrowPoosSize; i++)
			{
				GameObject newArrow = Instantiate(arrowPrefab);
				_arrowPool.Add(newArrow.transform);
				newArrow.transform.parent = transform;
				Renderer renderer = newArrow.GetComponent<Renderer>();
				renderer.enabled = false;
				_arrowPoolRenderers.Add(renderer);
			}
		}

		/// <summary>
		/// Runs once, as it unsubscribes itself first. TrafficGPSPointsData must be filled before
		/// the level-loaded event, since the tree is built from it, and setting _initialized lets
		/// Update start.
		/// </summary>
		private void BuildTrafficQuadTree()
		{
			GameManager.Instance.LevelLoaded -= BuildTrafficQuadTree;

			Bounds bounds = new Bounds();
			// Starts the box at the first point rather than the origin, so Encapsulate does not
			// stretch it to include zero. With no points, the tree covers a 0.1-sized box at the
			// origin.
			bounds.center = TrafficGPSPointsData.Count > 0 ? TrafficGPSPointsData[0].cachedGlobalPosition : Vector3.zero;
			for (int i = 0; i < TrafficGPSPointsData.Count; i++)
			{
				bounds.Encapsulate(TrafficGPSPointsData[i].cachedGlobalPosition);
			}

			// Grows the size by 0.1 in total, so points on the outermost edge still fall inside.
			bounds.Expand(0.1f);

			trafficQuadTree = new TrafficQuadTree(bounds);

			for (int i = 0; i < TrafficGPSPointsData.Count; i++)
			{
				trafficQuadTree.Insert(TrafficGPSPointsData[i]);
			}

			_initialized = true;
		}

		/// <summary>
		/// Picks the traffic point nearest to position, by squared distance, inside a cube of side
		/// twice maxSearchDistance. It then points the markers at it and restarts routing. Nothing
		/// happens before the quad tree is built.
		/// </summary>
		public void FindAndSetTargetPoint(Vector3 position, float maxSearchDistance)
		{
			if (trafficQuadTree == null)
			{
				return;
			}

			_targetSearchBounds.center = position;
			_targetSearchBounds.size = Vector3.one * 2f * maxSearchDistance;
			_result.Clear();
			trafficQuadTree.QueryRange(_targetSearchBounds, ref _result);

			TargetPoint = null;
			float minDistance = float.PositiveInfinity;
			for (int i = 0; i < _result.Count; i++)
			{
				var dist = (_result[i].cachedGlobalPosition - position).sqrMagnitude;
				if (dist < minDistance)
				{
					minDistance = dist;
					TargetPoint = _result[i];
				}
			}

			// A found point with no TrafficManager takes the else branch, leaving TargetPoint set
			// but no target group.
			if (TargetPoint != null && TrafficManager.Instance != null)
			{
				_targetGroup = TrafficManager.Instance.trafficGroups[TargetPoint.groupId];
				
				if (destinationTargetMinimap != null)
				{
					destinationTargetMinimap.gameObject.SetActive(true);
					destinationTargetMinimap.SetTargetPosition(TargetPoint.cachedGlobalPosition);
				}
				
				if (destinationTargetMap != null)
				{
					destinationTargetMap.gameObject.SetActive(true);
					destinationTargetMap.SetTargetPosition(TargetPoint.cachedGlobalPosition);
				}

				// Dropping StartGroup clears the old route. The forced search restarts PathUpdate,
				// which sets StartGroup again and, with _targetGroup set, runs GetPathToTarget.
				StartGroup = null;
				FindClosestTrafficPointsToPlayer(true);
			}
			else
			{
				// No target, so the old route and its arrows are dropped too.
				_targetGroup = null;
				_currentPathArrowCount = 0;
				StartGroup = null;
				FindClosestTrafficPointsToPlayer(true);

				if (destinationTargetMinimap != null)
				{
					destinationTargetMinimap.gameObject.SetActive(false);
				}
				
				if (destinationTargetMap != null)
				{
					destinationTargetMap.gameObject.SetActive(false);
				}
			}
		}
		
		/// <summary>
		/// Searches for the section under the vehicle and decides whether PathUpdate must commit
		/// it; forceNew restarts PathUpdate even when nothing changed.
		/// </summary>
		private void FindClosestTrafficPointsToPlayer(bool forceNew = false)
		{
			if (GameManager.Instance.Vehicle == null)
			{
				return;
			}

			FindClosestTrafficPoints(GameManager.Instance.Vehicle.transform.position);

			if (_tmpClosestPoint != null && _tmpClosestNextPoint != null)
			{
				// Any section is accepted when the player is not on a crossroad or has no route.
				// On a crossroad only three kinds count: one inside route group 0, one leading
				// from group 0 into group 1, or one inside group 1; others are ignored.
				if (!isPlayerOnCrossroad || path == null || path.Count == 0
				    || path.Count > 0 && (_tmpClosestPoint.groupId == path[0].groupId
				                          && (_tmpClosestNextPoint.groupId == path[0].groupId ||
				                              path.Count > 1 && _tmpClosestNextPoint.groupId == path[1].groupId))
				    || path.Count > 1 && _tmpClosestPoint.groupId == path[1].groupId &&
				    _tmpClosestNextPoint.groupId == path[1].groupId)
				{
					// When the current and the new section each join two different groups, the
					// current one is kept; this return also skips the forced restart below.
					if (ClosestPoint != null && _closestNextPoint != null && ClosestPoint.groupId != _closestNextPoint.groupId && _tmpClosestPoint.groupId != _tmpClosestNextPoint.groupId)
						return;
					if (ClosestPoint == null || _tmpClosestPoint != ClosestPoint)
					{
						_isUpdating = true;
						forceNew = true;
						// Upstream means the forward vector points more than about 96 degrees away
						// from the section direction, a dot product below -0.1.
						isPlayerDrivingUpstream =
							Vector3.Dot((_tmpClosestNextPoint.cachedGlobalPosition - _tmpClosestPoint.cachedGlobalPosition).normalized,
								GameManager.Instance.Vehicle.transform.forward) < -0.1f;
					}
				}
			}

			if (forceNew)
			{
				// A coroutine started by name can only be stopped by name, so both calls use the
				// string form, keeping a single pending PathUpdate.
				StopCoroutine("PathUpdate");
				StartCoroutine("PathUpdate");
			}
		}

		/// <summary>
		/// Waits one frame, then commits the latest staged section. Setting StartGroup runs the
		/// route search when the group changes, and arrows follow. When useMap is set, the map line
		/// and then onPatchChanged follow, each a frame apart.
		/// </summary>
		private IEnumerator PathUpdate()
		{
			yield return null;

			ClosestPoint = _tmpClosestPoint;
			_closestNextPoint = _tmpClosestNextPoint;
			StartGroup = ClosestPoint != null
				? TrafficManager.Instance.trafficGroups[ClosestPoint.groupId]
				: null;

			if (drawPath)
			{
				GetPathArrowPositions();
			}

			// Update resumes here, before the map-line frames.
			_isUpdating = false;

			if (useMap)
			{
				yield return null;

				GetPathPointsPositions();

				yield return null;

				if (onPatchChanged != null)
				{
					onPatchChanged.Invoke();
				}
			}
		}

		/// <summary>
		/// For each point in the search box, tests the section to the following point and the
		/// section from the preceding point. It keeps the pair with the smallest squared
		/// perpendicular distance in the staged fields; both stay null when none qualifies.
		/// </summary>
		private void FindClosestTrafficPoints(Vector3 position)
		{
			_tmpClosestPoint = null;
			_tmpClosestNextPoint = null;

			if (trafficQuadTree == null)
			{
				return;
			}

			_searchBounds.center = position;
			_result.Clear();
			trafficQuadTree.QueryRange(_searchBounds, ref _result);

			float minDist = 100000;
			TrafficLineGroup group = null;
			for (int i = 0; i < _result.Count; i++)
			{
				group = TrafficManager.Instance.trafficGroups[_result[i].groupId];

				if (_result[i].pointId < group.points.Count - 1)
				{
					minDist = CheckSection(group, _result[i], group.points[_result[i].pointId + 1],
						_searchBounds.center, minDist);
				}
				else if (_result[i].pointId == group.points.Count - 1)
				{
					// A group's last point connects to the first point of each following group.
					// Once a route has two or more groups, only the connection from path[0] into
					// path[1] is tested.
					for (int next = 0; next < group.NextGroups.Count; next++)
					{
						if (path.Count < 2 || path[0] == group && path[1] == group.NextGroups[next].group)
						{
							minDist = CheckSection(group, _result[i], group.NextGroups[next].group.points[0],
								_searchBounds.center, minDist, group.NextGroups[next]);
						}
					}
				}

				if (_result[i].pointId > 0)
				{
					minDist = CheckSection(group, group.points[_result[i].pointId - 1], _result[i], _searchBounds.center,
						minDist);
				}
			}
		}

		/// <summary>
		/// Accepts the player only when its projection falls between p1 and p2, with both dot tests
		/// non-negative, then measures the squared distance to the line. With lineWidth 4 the limit
		/// is 4*4+4 = 20, about 4.5 units. Returns the smaller of min and an accepted distance.
		/// </summary>
		private float CheckSection(TrafficLineGroup group, TrafficPointData p1, TrafficPointData p2, Vector3 player,
			float min, GroupConnection connection = null)
		{
			Vector3 secondSectionDir = (p2.cachedGlobalPosition - p1.cachedGlobalPosition).normalized;
			Vector3 playerDir = player - p1.cachedGlobalPosition;
			Vector3 p1ToP2 = (p1.cachedGlobalPosition - p2.cachedGlobalPosition).normalized;
			Vector3 playerToP2 = (player - p2.cachedGlobalPosition).normalized;

			if (Vector3.Dot(secondSectionDir, playerDir.normalized) >= 0 &&
			    Vector3.Dot(p1ToP2, playerToP2) >= 0)
			{
				// Removes the along-section part of the vector from the player to p1, leaving the
				// perpendicular offset.
				Vector3 q = -playerDir -
				            Vector3.Dot(-playerDir, secondSectionDir) * secondSectionDir;
				float val = q.sqrMagnitude;
				
				if (val < min && val <=
				    group.lineWidth * group.lineWidth + group.lineWidth)
				{
					min = val;
					_tmpClosestPoint = p1;
					_tmpClosestNextPoint = p2;
				}
			}

			return min;
		}
		
		/// <summary>
		/// Scene markers: red at the vehicle's projection, white at ClosestPoint, green at the next
		/// point, magenta at TargetPoint.
		/// </summary>
		private void OnDrawGizmos()
		{
			TrafficUtils.DrawGLCube(ClosestPositionOnRoad, 3f, Color.red);

			if (ClosestPoint != null)
			{
				TrafficUtils.DrawGLCube(ClosestPoint.cachedGlobalPosition, 2f, Color.white);
			}

			if (_closestNextPoint != null)
			{
				TrafficUtils.DrawGLCube(_closestNextPoint.cachedGlobalPosition, 2f, Color.green);
			}

			if (TargetPoint != null)
			{
				TrafficUtils.DrawGLCube(TargetPoint.cachedGlobalPosition, 2f, Color.magenta);
			}
		}

		/// <summary>
		/// Every 0.1 seconds moves the highlight one arrow forward. It wraps to the first arrow
		/// ahead of the vehicle once it passes gpsArrowPoosSize arrows beyond it or the list end.
		/// With a pool of 10, start 3 and 30 arrows, it cycles through indices 3 to 12.
		/// </summary>
		private IEnumerator ArrowsEffect()
		{
			while (true)
			{
				yield return new WaitForSeconds(0.1f);

				pathArrowsPositions[_currentHighlightArrow].state = ArrowState.Default;

				_currentHighlightArrow++;
				int start = 0;
				for (int i = 0; i < pathArrowsPositions.Length && i < _currentPathArrowCount; i++)
				{
					// An arrow is ahead when it is on another group, on a later point, or on the
					// same point at or past TimeOnCurve; start stays 0 when none is.
					if (ClosestPoint == null || pathArrowsPositions[i].groupId != ClosestPoint.groupId
					    || pathArrowsPositions[i].pointId > ClosestPoint.pointId 
					    || (pathArrowsPositions[i].pointId == ClosestPoint.pointId
					        && pathArrowsPositions[i].time >= TimeOnCurve)
					    )
					{
						start = i;
						break;
					}
				}

				if (_currentHighlightArrow >= gpsArrowPoosSize + start ||
				    _currentHighlightArrow >= _currentPathArrowCount)
				{
					_currentHighlightArrow = start;
				}

				pathArrowsPositions[_currentHighlightArrow].state = ArrowState.Highlight;
			}
		}

		/// <summary>
		/// Does nothing until the tree exists, and while a new section waits to be committed.
		/// </summary>
		private void Update()
		{
			if (GameManager.Instance.Vehicle == null || !_initialized || _isUpdating)
			{
				return;
			}

			if (_currentFrame % updatePlayerPositionRate == 0)
			{
				FindClosestTrafficPointsToPlayer();
			}

			if (ClosestPoint != null && _closestNextPoint != null)
			{
				// The dot tests keep the projection only when it lies strictly between the two
				// points; otherwise the last values stay.
				Vector3 p = TrafficUtils.ClosestPointOnLine(ClosestPoint.cachedGlobalPosition, _closestNextPoint.cachedGlobalPosition,
					GameManager.Instance.Vehicle.transform.position);

				Vector3 d = (_closestNextPoint.cachedGlobalPosition - ClosestPoint.cachedGlobalPosition).normalized;
				Vector3 pointDir = (p - ClosestPoint.cachedGlobalPosition).normalized;
				Vector3 nextPointDir = (p - _closestNextPoint.cachedGlobalPosition).normalized;

				if (Vector3.Dot(d, pointDir) > 0 && Vector3.Dot(-d, nextPointDir) > 0)
				{
					ClosestPositionOnRoad = p;
					// The next point's transitionLength is the length of the transition into that
					// point.
					TimeOnCurve = Vector3.Distance(ClosestPoint.cachedGlobalPosition, p) / _closestNextPoint.transitionLength;
				}

				DrawPathOnRoad();
			}
			else
			{
				ClearPathArrows();
			}

			_currentFrame++;
		}
		
		#region PathFinding

		/// <summary>
		/// Best-first search over lane groups from StartGroup to _targetGroup; StartGroup and
		/// TargetPoint must be set. Cost sums lineDistance along the chain, start included, and the
		/// heuristic is the squared straight distance from TargetPoint to a group's first point.
		/// Without firstMatchEnds the search runs until the open set is empty and keeps the
		/// cheapest arrival. Parents stay in aStarParent for ReconstructPath.
		/// </summary>
		public void GetPathToTarget()
		{
			_closedSet.Clear();
			_openSet.Clear();

			StartGroup.aStarHeuristics = 0;
			StartGroup.aStarCost = StartGroup.lineDistance;
			StartGroup.aStarParent = null;
			_openSet.Insert(StartGroup);
			bool doFirstIteration = true;

			TrafficLineGroup foundPath = null;
			float foundPathCost = float.PositiveInfinity;

			do
			{
				TrafficLineGroup current = _openSet.RemoveRoot();
				_closedSet.Add(current);

				if (current == _targetGroup)
				{
					// When the vehicle starts past the target point on the target group itself,
					// the start leaves the closed set so a loop back can reach it later as the
					// destination.
					if (current == StartGroup && ClosestPoint.pointId > TargetPoint.pointId && doFirstIteration)
					{
						_closedSet.Remove(current);
					}
					else if (foundPath == null || current.aStarCost < foundPathCost)
					{
						foundPath = current;
						foundPathCost = current.aStarCost;

						if (firstMatchEnds) break;
					}
				}

				doFirstIteration = false;

				for (int neighbour = 0; neighbour < current.NextGroups.Count; neighbour++)
				{
					if (_closedSet.Contains(current.NextGroups[neighbour].group))
					{
						continue;
					}

					float cost = current.aStarCost + current.NextGroups[neighbour].group.lineDistance;

					// A newly opened group falls through to get its cost and parent below; an open
					// group is updated only when this route is cheaper.
					if (!_openSet.heap.Contains(current.NextGroups[neighbour].group))
					{
						current.NextGroups[neighbour].group.aStarHeuristics = Vector3.SqrMagnitude(TargetPoint.cachedGlobalPosition - current.NextGroups[neighbour].group.points[0].cachedGlobalPosition);
						_openSet.Insert(current.NextGroups[neighbour].group);
					}
					else if (cost >= current.NextGroups[neighbour].group.aStarCost)
					{
						continue;
					}
				
					current.NextGroups[neighbour].group.aStarCost = cost;
					current.NextGroups[neighbour].group.aStarHeuristics = Vector3.SqrMagnitude(TargetPoint.cachedGlobalPosition - current.NextGroups[neighbour].group.points[0].cachedGlobalPosition);
					current.NextGroups[neighbour].group.aStarParent = current;
					
					_openSet.BuildHeap();
				}

			} while (_openSet.heap.Count > 0);

			// Old route data is dropped whether or not a new route is found.
			path.Clear();
			PathPoints.Clear();
			
			if (foundPath != null)
			{
				ReconstructPath(foundPath);
			}
			else
			{
				Debug.Log("Path not found");
				
				pathPointsPositions.Clear();
				ClearPathArrows();
				if (onPatchChanged != null)
				{
					onPatchChanged.Invoke();
				}
			}
		}

		/// <summary>
		/// Walks aStarParent links back from the target, prepending each group's points so
		/// PathPoints ends up in driving order. Clearing each link as it goes also ends the walk
		/// when the start group appears twice, as in a route looping back to its own group; path
		/// then begins and ends with that group.
		/// </summary>
		private void ReconstructPath(TrafficLineGroup targetGroup)
		{
			TrafficLineGroup current = targetGroup;
			bool insertPoints = false;

			while (current != null)
			{
				for (int i = current.points.Count-1; i >=0 ; i--)
				{
					PathPoints.Insert(0, current.points[i]);

					// Runs at the parent's second-to-last point after a crossroad link, when
					// PathPoints starts with that point, the parent's last point and the point
					// pushed before the next group. The last point becomes a copy and a second
					// copy is inserted. The second copy is pushed forward by half the crossing's
					// range, so the route carries on in the lane's last direction.
					if (insertPoints && i == current.points.Count - 2)
					{
						insertPoints = false;

						PathPoints[1] = PathPoints[1].Copy();
						PathPoints.Insert(1, PathPoints[1].Copy());

						Vector3 moveBy = (PathPoints[1].position - PathPoints[0].position).normalized;

						// Left and right sides use the x of connectionRange, other sides the y.
						if (current.incomingSide == CrossroadSide.Left || current.incomingSide == CrossroadSide.Right)
						{
							moveBy *= (current.crossing.connectionRange.x * 0.5f);
						}
						else
						{
							moveBy *= (current.crossing.connectionRange.y * 0.5f);
						}

						PathPoints[2].cachedGlobalPosition += moveBy;

						PathPoints[1].transitionLength = (PathPoints[1].cachedGlobalPosition - PathPoints[0].cachedGlobalPosition).magnitude;
						PathPoints[2].transitionLength = (PathPoints[2].cachedGlobalPosition - PathPoints[1].cachedGlobalPosition).magnitude;
					}
				}

				// Copies the connection's curve, type and length onto this group's first point,
				// the lane's own point object. curvePoint is made world-space by adding the
				// parent's position.
				if (current.aStarParent != null)
				{
					for (int i = 0; i < current.aStarParent.NextGroups.Count; i++)
					{
						if (current.aStarParent.NextGroups[i].group == current)
						{
							PathPoints[0].curvePoint1 = current.aStarParent.NextGroups[i].curvePoint + current.aStarParent.transform.position;
							PathPoints[0].transitionType = current.aStarParent.NextGroups[i].transitionType;
							PathPoints[0].transitionLength = current.aStarParent.NextGroups[i].transitionLength;
							break;
						}
					}
				}

				path.Insert(0, current);

				TrafficLineGroup parent = current.aStarParent;
				current.aStarParent = null;

				//crossroad case
				if (parent != null && parent.incomingSide == current.outgoingSide && parent.crossing != null)
				{
					// Points from the group's second point back to its first, so the added point
					// lies before the group's start; the half range comes from the parent's
					// crossing.
					Vector3 moveBy = (PathPoints[0].position - PathPoints[1].position).normalized;

					if (parent.incomingSide == CrossroadSide.Left || parent.incomingSide == CrossroadSide.Right)
					{
						moveBy *= (parent.crossing.connectionRange.x * 0.5f);
					}
					else
					{
						moveBy *= (parent.crossing.connectionRange.y * 0.5f);
					}

					// Adds a point before the group's first point, pushed away from it by half the
					// crossing's connection range. The new length goes on a copy of the first point,
					// as the lane's own point is shared by every route.
					PathPoints.Insert(0, PathPoints[0].Copy());
					PathPoints[0].cachedGlobalPosition += moveBy;
					PathPoints[1] = PathPoints[1].Copy();
					PathPoints[1].transitionLength = (PathPoints[0].cachedGlobalPosition - PathPoints[1].cachedGlobalPosition).magnitude;

					// Tells the next pass, which prepends the parent's points, to extend the
					// parent's end as well.
					insertPoints = true;
				}

				current = parent;
			}
		}

		/// <summary>
		/// Builds the map line from the vehicle's position through the route points, starting at
		/// ClosestPoint's index in the first group. It stops just before TargetPoint, or adds every
		/// remaining point when TargetPoint never comes. Every y is set to one fixed value.
		/// </summary>
		private void GetPathPointsPositions()
		{
			pathPointsPositions.Clear();

			Vector3 pos = Vector3.zero;

			bool firstIteration = true;

			for (int i = 0; i < path.Count; i++)
			{
				for (int j = i == 0 ? ClosestPoint.pointId : 0; j < path[i].points.Count; j++)
				{
					if (path[i].points[j] == TargetPoint)
					{
						return;
					}

					if (i == 0 && firstIteration)
					{
						firstIteration = false;
						pos = GameManager.Instance.Vehicle.transform.position;
					}
					else
					{
						pos = path[i].points[j].cachedGlobalPosition;
					}
					pos.y = 1001f;
					
					pathPointsPositions.Add(pos);
				}
			}
		}

		#endregion

		#region Path

		/// <summary>
		/// Samples the route into arrow poses every distanceBetweenArrows along each transition, up
		/// to the 100-entry array. The first arrow starts at the offset an old arrow had on the
		/// vehicle's group, or 0. Each arrow keeps its start point, group and fraction, which
		/// ArrowsEffect and DrawPathOnRoad compare with ClosestPoint and TimeOnCurve.
		/// </summary>
		private void GetPathArrowPositions()
		{
			float playerTrafficPointDist = 0;

			// Reuses the old offset along the player's group so rebuilt arrows keep their spacing
			// instead of jumping. Off every lane there is no such group.
			for (int i = 0; i < _currentPathArrowCount; i++)
			{
				if (ClosestPoint != null && pathArrowsPositions[i].groupId == ClosestPoint.groupId)
				{
					playerTrafficPointDist = pathArrowsPositions[i].distance;
					break;
				}
			}

			// Without a target, the old arrows and their count are kept.
			if (TargetPoint == null)
			{
				return;
			}

			int pathPointIndex = 0;
			GPSArrowData previousHighlight = pathArrowsPositions[_currentHighlightArrow];
			pathArrowsPositions[_currentHighlightArrow].state = ArrowState.Default;
			bool hasHighlightedArrow = false;

			_currentPathArrowCount = 0;

			for (int i = 0; i < pathArrowsPositions.Length; i++)
			{
				// Stops when no following point is left, or on reaching TargetPoint while it lies
				// in the vehicle's group at or ahead of ClosestPoint. Otherwise arrows run on
				// through the target group to the last route point.
				if (PathPoints.Count <= pathPointIndex + 1 || PathPoints[pathPointIndex] == TargetPoint &&
				    TargetPoint.groupId == ClosestPoint.groupId && ClosestPoint.pointId <= TargetPoint.pointId)
				{
					break;
				}

				// Uses the transition type and curve points stored on the point being approached;
				// t is distance over its transitionLength.
				switch (PathPoints[pathPointIndex + 1].transitionType)
				{
					case TransitionType.Line:
						pathArrowsPositions[i].position = Vector3.Lerp(PathPoints[pathPointIndex].cachedGlobalPosition,
							PathPoints[pathPointIndex + 1].cachedGlobalPosition, playerTrafficPointDist / PathPoints[pathPointIndex + 1].transitionLength);
						break;
					case TransitionType.CurveBezier2:
						pathArrowsPositions[i].position = TrafficUtils.Bezier2(PathPoints[pathPointIndex].cachedGlobalPosition,
							PathPoints[pathPointIndex + 1].cachedGlobalPosition,
							PathPoints[pathPointIndex + 1].curvePoint1,
							playerTrafficPointDist / PathPoints[pathPointIndex + 1].transitionLength);
						break;
					case TransitionType.CurveBezier3:
						pathArrowsPositions[i].position = TrafficUtils.Bezier3(PathPoints[pathPointIndex].cachedGlobalPosition,
							PathPoints[pathPointIndex + 1].cachedGlobalPosition,
							PathPoints[pathPointIndex + 1].curvePoint1, PathPoints[pathPointIndex + 1].curvePoint2,
							playerTrafficPointDist / PathPoints[pathPointIndex + 1].transitionLength);
						break;
				}

				pathArrowsPositions[i].distance = playerTrafficPointDist;
				pathArrowsPositions[i].time = playerTrafficPointDist / PathPoints[pathPointIndex + 1].transitionLength;
				pathArrowsPositions[i].pointId = PathPoints[pathPointIndex].pointId;
				pathArrowsPositions[i].groupId = PathPoints[pathPointIndex].groupId;
				
				if (!hasHighlightedArrow)
				{
					// The highlight moves to the arrow with exactly the same point, group and time
					// as before. Otherwise none is highlighted until ArrowsEffect sets one.
					if (previousHighlight.pointId == pathArrowsPositions[i].pointId &&
					    previousHighlight.groupId == pathArrowsPositions[i].groupId &&
					    previousHighlight.time == pathArrowsPositions[i].time)
					{
						pathArrowsPositions[i].state = ArrowState.Highlight;
						_currentHighlightArrow = i;
						hasHighlightedArrow = true;
					}
				}
				
				// The tilt starts at 1 and stays there on the same group and on left turns.
				float arrowRotationXAngle = 1f;
				Direction turnDirection = Direction.Straight;

				if (PathPoints[pathPointIndex].groupId != PathPoints[pathPointIndex + 1].groupId)
				{
					var trafGroup = TrafficManager.Instance.trafficGroups[PathPoints[pathPointIndex].groupId];

					for (int g = 0; g < trafGroup.NextGroups.Count; g++)
					{
						if (trafGroup.NextGroups[g].group.groupId == PathPoints[pathPointIndex + 1].groupId)
						{
							turnDirection = trafGroup.NextGroups[g].direction;
							break;
						}
					}

					if (turnDirection == Direction.Straight || turnDirection == Direction.Right)
					{
						// Across a straight or right connection the tilt rises from 0 to 45 at the
						// middle and falls back, and the height changes by tilt/45. At time 0.25
						// that is tilt 22.5 and +0.5 height; right turns negate both.
						arrowRotationXAngle = Mathf.Lerp(0, 45, pathArrowsPositions[i].time <= 0.5f
							? pathArrowsPositions[i].time * 2f
							: 1f - (pathArrowsPositions[i].time - 0.5f) * 2f);

						if (turnDirection == Direction.Right)
						{
							arrowRotationXAngle *= -1;
						}

						pathArrowsPositions[i].position.y += arrowRotationXAngle / 45f;
					}
				}

				// An arrow's rotation is set once the next one exists: it looks at the next arrow,
				// with its up vector tilted about x by the tilt.
				if (i > 0)
				{
					pathArrowsPositions[i - 1].rotation = Quaternion.LookRotation(
						pathArrowsPositions[i].position - pathArrowsPositions[i - 1].position,
						Quaternion.Euler(arrowRotationXAngle, 0, 0) * Vector3.up);

					var angles = pathArrowsPositions[i - 1].rotation.eulerAngles;

					// Negates the roll for straight arrows with z above 180 and right-turn arrows
					// with z between 0 and 180.
					if (turnDirection == Direction.Straight && angles.z > 180 ||
					    turnDirection == Direction.Right && angles.z > 0 && angles.z < 180)
					{
						angles.z *= -1;
						pathArrowsPositions[i - 1].rotation = Quaternion.Euler(angles);
					}
				}

				playerTrafficPointDist += distanceBetweenArrows;

				// Carries the leftover into the next transition: spacing 1 on a 2.5-long
				// transition gives offsets 0, 1, 2, then 0.5 on the next. Only one transition is
				// passed per arrow, so a leftover longer than the next transition gives a time
				// above 1.
				if (playerTrafficPointDist >= PathPoints[pathPointIndex + 1].transitionLength)
				{
					playerTrafficPointDist -= PathPoints[pathPointIndex + 1].transitionLength;
					pathPointIndex++;
				}

				_currentPathArrowCount++;
			}

			// The last arrow has no successor to look at, so it copies the previous rotation.
			if (_currentPathArrowCount > 1)
			{
				pathArrowsPositions[_currentPathArrowCount - 1].rotation =
					pathArrowsPositions[_currentPathArrowCount - 2].rotation;
			}
		}

		/// <summary>
		/// Hides pooled arrows only; the computed poses stay.
		/// </summary>
		private void ClearPathArrows()
		{
			for (int i = 0; i < _arrowPoolRenderers.Count; i++)
			{
				_arrowPoolRenderers[i].enabled = false;
			}
		}

		/// <summary>
		/// Copies arrows ahead of the vehicle into the pooled objects, at most gpsArrowPoosSize,
		/// and hides the unused ones. The scan starts at array index ClosestPoint.pointId.
		/// </summary>
		private void DrawPathOnRoad()
		{
			if (ClosestPoint == null || !drawPath)
			{
				ClearPathArrows();
				return;
			}

			int arrowIndex = ClosestPoint.pointId;
			int k = 0;
			Vector3 heightOffset = new Vector3(0, 0.2f,0);
			bool passedPlayerPoint = false;

			while (k < gpsArrowPoosSize)
			{
				if (k < _currentPathArrowCount && arrowIndex < _currentPathArrowCount)
				{
					// Same ahead test as ArrowsEffect. Once an arrow at or past ClosestPoint's
					// point has been shown, later arrows with a lower point id also count, as on a
					// route that returns to this group.
					if (pathArrowsPositions[arrowIndex].groupId != ClosestPoint.groupId ||
					    pathArrowsPositions[arrowIndex].pointId > ClosestPoint.pointId ||
					    pathArrowsPositions[arrowIndex].pointId == ClosestPoint.pointId &&
					    pathArrowsPositions[arrowIndex].time >= TimeOnCurve ||
					    pathArrowsPositions[arrowIndex].pointId < ClosestPoint.pointId && passedPlayerPoint)
					{
						if (pathArrowsPositions[arrowIndex].pointId >= ClosestPoint.pointId)
						{
							passedPlayerPoint = true;
						}

						_arrowPoolRenderers[k].enabled = true;
						_arrowPool[k].position = pathArrowsPositions[arrowIndex].position + heightOffset;
						_arrowPool[k].rotation = pathArrowsPositions[arrowIndex].rotation;
						_arrowPoolRenderers[k].sharedMaterial =
							pathArrowsPositions[arrowIndex].state == ArrowState.Default
								? defaultArrowMaterial
								: highlightArrowMaterial;
						k++;
					}

					// Skipped arrows advance arrowIndex without using a pool slot; once the list
					// runs out, the remaining slots are hidden.
					arrowIndex++;
				}
				else
				{
					_arrowPoolRenderers[k].enabled = false;
					k++;
				}
			}
		}

		#endregion
	}
}

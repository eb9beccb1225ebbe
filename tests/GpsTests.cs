/*
 * Tests the GPS in the example scene. They cover choosing the nearest lane point within range as
 * the target and placing its markers, the lane route, the map path at map height, and the arrows
 * laid ahead of the vehicle with their moving highlight. They also cover tracking the player along
 * lanes and across a reset on vehicle load, the order of gizmo drawing, and a quad-tree range
 * query. Most tests call FindAndSetTargetPoint and then run a little scene time before reading
 * path, pathPointsPositions or the arrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ParkingGame.Gameplay;
using ParkingGame.Traffic_v2;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class GpsTests
	{
		[Fact]
		public void DestinationIsTheNearestLanePointInRange()
		{
			var scene = Play.Load();
			// The request is 1 unit off TopOut's second point at z = 25, about 5.1 away, so that
			// point is chosen.
			scene.gps.FindAndSetTargetPoint(new Vector3(3f, 0f, 30f), 10f);

			Assert.Same(scene.lanes["TopOut"].points[1], scene.gps.TargetPoint);
			Assert.True(scene.gps.destinationTargetMap.gameObject.activeSelf);
			// The minimap marker sits on the chosen lane point, not on the requested position.
			Assert.Equal(new Vector3(2f, 0f, 25f), scene.gps.destinationTargetMinimap.transform.position);
		}

		[Fact]
		public void DestinationWithNoLanePointInRangeHidesTheMarkers()
		{
			var scene = Play.Load();
			// No lane point lies within 10 of (200, 0, 200).
			scene.gps.FindAndSetTargetPoint(new Vector3(200f, 0f, 200f), 10f);

			Assert.Null(scene.gps.TargetPoint);
			Assert.False(scene.gps.destinationTargetMinimap.gameObject.activeSelf);
			Assert.False(scene.gps.destinationTargetMap.gameObject.activeSelf);

			// After an earlier target, the target and its route are dropped too.
			scene.gps.FindAndSetTargetPoint(new Vector3(2f, 0f, 30f), 10f);
			scene.Run(0.5f);
			scene.gps.FindAndSetTargetPoint(new Vector3(200f, 0f, 200f), 10f);
			scene.Run(0.5f);
			Assert.Null(scene.gps.TargetPoint);
			Assert.False(scene.gps.destinationTargetMinimap.gameObject.activeSelf || scene.gps.destinationTargetMap.gameObject.activeSelf);
			Assert.Empty(scene.gps.path);
			Assert.Empty(scene.gps.pathPointsPositions);
			Assert.DoesNotContain(scene.Arrows(), arrow => arrow.enabled);
		}

		[Fact]
		public void RouteIsTheCheapestChainOfLanesToTheTarget()
		{
			var scene = Play.Load();
			scene.gps.FindAndSetTargetPoint(new Vector3(-25f, 0f, -2f), 5f);
			scene.Run(0.5f);

			// Going round through TopOut and TopIn would also get there.
			Assert.Equal(new[] { "BottomIn", "LeftOut", "LeftIn" }, scene.gps.path.Select(g => g.name));
			// The lane entered by the turn starts with the connection's curve.
			var entry = scene.lanes["LeftOut"].points[0];
			Assert.Equal(TransitionType.CurveBezier2, entry.transitionType);
			Assert.Equal(new Vector3(2f, 0f, 2f), entry.curvePoint1);
		}

		[Fact]
		public void RouteLoopsRoundWhenThePlayerIsPastTheTargetOnItsOwnLane()
		{
			var scene = Play.Load();
			// The vehicle is at z = -20 on BottomIn, and the target at z = -45 is behind it on the
			// same lane.
			scene.vehicle.transform.position = new Vector3(2f, 0f, -20f);
			scene.gps.FindAndSetTargetPoint(new Vector3(2f, 0f, -45f), 5f);
			scene.Run(0.5f);

			Assert.Equal(new[] { "BottomIn", "BottomOut", "BottomIn" }, scene.gps.path.Select(g => g.name));
			// The turn-around on the crossing is pushed half the connection range into it.
			Assert.Contains(scene.gps.PathPoints, p => p.cachedGlobalPosition.Equals(new Vector3(2f, 0f, 0f)));
			Assert.Contains(scene.gps.PathPoints, p => p.cachedGlobalPosition.Equals(new Vector3(-2f, 0f, 0f)));
		}

		[Fact]
		public void UnreachableTargetLogsPathNotFoundAndClearsTheRoute()
		{
			var scene = Play.Load();
			scene.gps.FindAndSetTargetPoint(new Vector3(2f, 0f, 30f), 10f);
			scene.Run(0.5f);
			Assert.Contains(scene.Arrows(), arrow => arrow.enabled);

			// With LeftOut's next groups cleared, no route to the same LeftIn target is found.
			scene.lanes["LeftOut"].NextGroups.Clear();
			int changed = 0;
			scene.gps.onPatchChanged += () => changed++;
			// The console is captured so the log message can be checked, and it is restored in
			// finally even if the run throws.
			var console = Console.Out;
			var log = new StringWriter();
			Console.SetOut(log);
			try
			{
				scene.gps.FindAndSetTargetPoint(new Vector3(-25f, 0f, -2f), 5f);
				scene.Run(0.5f);
			}
			finally
			{
				Console.SetOut(console);
			}

			Assert.Contains("Path not found", log.ToString());
			Assert.Empty(scene.gps.path);
			Assert.Empty(scene.gps.pathPointsPositions);
			// Dropping the route must still raise onPatchChanged.
			Assert.True(changed > 0);
			Assert.DoesNotContain(scene.Arrows(), arrow => arrow.enabled);
		}

		[Fact]
		public void ArrowsAreLaidAheadOfThePlayerAndTiltedInTurns()
		{
			var scene = Play.Load();
			var gps = scene.gps;
			gps.FindAndSetTargetPoint(new Vector3(25f, 0f, -2f), 5f);
			scene.Run(2f);

			var shown = scene.Arrows().Where(arrow => arrow.enabled).ToList();
			// Exactly pool-size arrows are shown, none behind the vehicle's start at z = -40; the
			// 0.01 tolerance is for float error.
			Assert.Equal(gps.gpsArrowPoosSize, shown.Count);
			Assert.All(shown, arrow => Assert.True(arrow.transform.position.z >= -40.01f));
			// The highlight moves one arrow every 0.1 s through the arrows shown.
			var highlighted = new HashSet<int>();
			for (int i = 0; i < gps.gpsArrowPoosSize; i++)
			{
				Assert.Single(scene.Arrows(), arrow => arrow.enabled && arrow.sharedMaterial == gps.highlightArrowMaterial);
				highlighted.Add(Array.FindIndex(gps.pathArrowsPositions, a => a.state == ArrowState.Highlight));
				scene.Run(0.1f);
			}
			Assert.Equal(gps.gpsArrowPoosSize, highlighted.Count);

			// Straight arrows lie flat and face up the lane; in the right turn they dip, and after it
			// they face along RightOut.
			var arrows = gps.pathArrowsPositions.Where(a => a.rotation.w != 0f).ToList();
			int bottomIn = scene.lanes["BottomIn"].groupId;
			var straight = arrows.First(a => a.groupId == bottomIn && a.pointId == 1);
			Assert.Equal(0f, straight.position.y);
			// Forward rotated to z > 0.99 means the arrow faces +Z, up BottomIn; x > 0.99 below
			// means it faces +X along RightOut.
			Assert.True((straight.rotation * Vector3.forward).z > 0.99f);
			Assert.Contains(arrows, a => a.groupId == bottomIn && a.pointId == 2 && a.position.y < -0.1f);
			var after = arrows.First(a => a.groupId == scene.lanes["RightOut"].groupId && a.pointId == 1);
			Assert.True((after.rotation * Vector3.forward).x > 0.99f);

			// A new target with the vehicle off every lane, first with the arrows not drawn: the
			// highlight goes on, and the map path is dropped.
			gps.drawPath = false;
			scene.vehicle.transform.position = new Vector3(30f, 0f, -30f);
			gps.FindAndSetTargetPoint(new Vector3(25f, 0f, -2f), 5f);
			scene.Run(0.5f);
			gps.drawPath = true;
			scene.vehicle.transform.position = new Vector3(2f, 0f, -40f);
			scene.Run(0.5f);
			Assert.NotEmpty(gps.pathPointsPositions);
			scene.vehicle.transform.position = new Vector3(30f, 0f, -30f);
			gps.FindAndSetTargetPoint(new Vector3(25f, 0f, -2f), 5f);
			scene.Run(0.5f);
			Assert.Empty(gps.pathPointsPositions);
		}

		[Fact]
		public void MapPathRunsFromTheVehicleToTheTargetAtMapHeight()
		{
			var scene = Play.Load();
			int changed = 0;
			scene.gps.onPatchChanged += () => changed++;
			scene.gps.FindAndSetTargetPoint(new Vector3(2f, 0f, 30f), 10f);
			scene.Run(0.5f);

			// Each point keeps its x and z, with y raised to 1001. The path starts at the
			// vehicle's position and then follows lane points.
			Assert.Equal(new[]
			{
				new Vector3(2f, 1001f, -40f), new Vector3(2f, 1001f, -25f), new Vector3(2f, 1001f, -5f), new Vector3(2f, 1001f, 5f)
			}, scene.gps.pathPointsPositions);
			Assert.True(changed > 0);
		}

		[Fact]
		public void GpsFollowsThePlayerAlongTheLane()
		{
			var scene = Play.Load();
			var gps = scene.gps;
			Assert.NotNull(scene.vehicle.GetComponent<GPSPlayerCar>());
			gps.FindAndSetTargetPoint(new Vector3(2f, 0f, 30f), 10f);
			// At x = 2.5 the vehicle projects onto the lane at x = 2. TimeOnCurve is the fraction
			// along the current segment; for example, z = -30 on a segment from -45 to -25 gives
			// 15 / 20 = 0.75.
			scene.vehicle.transform.position = new Vector3(2.5f, 0f, -30f);
			scene.Run(0.5f);
			Assert.Equal(new Vector3(2f, 0f, -30f), gps.ClosestPositionOnRoad);
			Assert.Equal(0.75f, gps.TimeOnCurve, 3);

			// Turned round on the next segment.
			scene.vehicle.transform.position = new Vector3(2f, 0f, -15f);
			// A 180° turn about Y faces -Z, against the lane.
			scene.vehicle.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
			scene.Run(0.5f);
			Assert.Same(scene.lanes["BottomIn"].points[1], gps.ClosestPoint);
			Assert.True(gps.isPlayerDrivingUpstream);

			// (2, 0, 0) lies inside the crossing.
			scene.vehicle.transform.position = new Vector3(2f, 0f, 0f);
			scene.Run(0.1f);
			Assert.True(gps.isPlayerOnCrossroad);

			// Loading the vehicle again resets the GPS, here while the update for a new segment is
			// pending, and the GPS goes on following, with the arrows drawn or not.
			scene.vehicle.transform.position = new Vector3(2f, 0f, -30f);
			gps.FindAndSetTargetPoint(new Vector3(2f, 0f, 30f), 10f);
			// Assigning the vehicle resets the tracking, the route and the arrows straight away,
			// even with a target just set.
			GameManager.Instance.Vehicle = scene.vehicle;
			Assert.False(gps.isPlayerOnCrossroad);
			Assert.Empty(gps.path);
			Assert.DoesNotContain(scene.Arrows(), arrow => arrow.enabled);
			scene.Run(0.5f);
			Assert.Same(scene.lanes["BottomIn"].points[0], gps.ClosestPoint);

			// Tracking must go on with the arrows switched off.
			gps.drawPath = false;
			scene.vehicle.transform.position = new Vector3(2f, 0f, -15f);
			scene.Run(0.5f);
			scene.vehicle.transform.position = new Vector3(2f, 0f, -30f);
			scene.Run(0.5f);
			Assert.Same(scene.lanes["BottomIn"].points[0], gps.ClosestPoint);
		}

		[Fact]
		public void GizmosDrawTheTargetLast()
		{
			var scene = Play.Load();
			scene.gps.FindAndSetTargetPoint(new Vector3(2f, 0f, 30f), 10f);
			// The last colour set while gizmos are drawn stays in Gizmos.color, so magenta shows
			// the target was drawn last.
			scene.gps.gameObject.SendMessage("OnDrawGizmos");

			Assert.Equal(Color.magenta, Gizmos.color);
		}

		[Fact]
		public void QuadTreeFindsPointsOnNodeBorders()
		{
			// Nine points at -10, 0 and 10 on x and z lie on the borders of the tree's nodes.
			var tree = new TrafficQuadTree(new Bounds(Vector3.zero, new Vector3(20f, 1f, 20f)));
			for (int x = -10; x <= 10; x += 10)
			{
				for (int z = -10; z <= 10; z += 10)
				{
					tree.Insert(new TrafficPointData { cachedGlobalPosition = new Vector3(x, 0f, z) });
				}
			}

			var found = new List<TrafficPointData>();
			// The query covers x and z from 0 to 10 inclusive, so it must return (0,0), (0,10),
			// (10,0) and (10,10).
			tree.QueryRange(new Bounds(new Vector3(5f, 0f, 5f), new Vector3(10f, 1f, 10f)), ref found);
			Assert.Equal(4, found.Count);
		}
	}
}

/*
 * Tests a traffic crossing inside an example scene loaded by Play.Load, covering the light cycle
 * and its lamps, always-green mode, and cars that are admitted or queued when they ask to enter.
 * They also check right of way, how queues are released, queue reset on vehicle load, and the
 * layout set by validation. Each test moves scene time with Frame, Run or RunUntil and then reads
 * the crossing's public fields. Time is read from GameManager.Instance.ElapsedTime.
 */
using System.Collections.Generic;
using Example;
using ParkingGame.Gameplay;
using ParkingGame.Traffic_v2;
using UnityEngine;
using Xunit;
using LightState = ParkingGame.Traffic_v2.TrafficCrossing.LightState;

namespace Tests
{
	public class CrossingTests
	{
		/// <summary>
		/// Indexes lightsStates with the CrossroadSide cast to int, so the array must follow the
		/// enum's order.
		/// </summary>
		private static LightState Light(ExampleScene scene, CrossroadSide side) => scene.crossing.lightsStates[(int)side];

		/// <summary>
		/// A lamp is a child of bottomLights found by name and counts as lit when its Renderer is
		/// enabled; an unknown name gives a null child, and the call then throws.
		/// </summary>
		private static bool Lamp(ExampleScene scene, string name) =>
			scene.crossing.bottomLights.FindChild(name).GetComponent<Renderer>().enabled;

		/// <summary>
		/// Only the bottom lamps are checked against the bottom state, since left and right, and
		/// bottom and top, must always agree.
		/// </summary>
		[Fact]
		public void LightsCycleInPairsWithTheirLampsAndColours()
		{
			var scene = Play.Load();
			var changes = new List<(float time, LightState state)>();
			// 500 frames of 0.1 s give 50 s, more than one full cycle of 10 + 3 + 16 + 3 = 32 s.
			for (int frame = 0; frame < 500; frame++)
			{
				scene.Frame(0.1f);
				var left = Light(scene, CrossroadSide.Left);
				var bottom = Light(scene, CrossroadSide.Bottom);
				Assert.Equal(left, Light(scene, CrossroadSide.Right));
				Assert.Equal(bottom, Light(scene, CrossroadSide.Top));
				// While the left pair shows green or yellow, the bottom pair must show red.
				if (left == LightState.Green || left == LightState.Yellow)
				{
					Assert.Equal(LightState.Red, bottom);
				}
				Assert.Equal(bottom == LightState.Green, Lamp(scene, "GREEN"));
				Assert.Equal(bottom == LightState.Red || bottom == LightState.YellowAndRed, Lamp(scene, "RED"));
				Assert.Equal(bottom == LightState.Yellow || bottom == LightState.YellowAndRed, Lamp(scene, "ORANGE"));
				// Green gives (0, 0.7, 0) and yellow gives Color.yellow; red and yellow-and-red
				// both give Color.red.
				Assert.Equal(bottom == LightState.Green ? new Color(0f, 0.7f, 0f) : bottom == LightState.Yellow ? Color.yellow : Color.red,
					scene.crossing.GetLightColor((int)CrossroadSide.Bottom));
				// Only state changes of the left light are logged, with the time at which the
				// change was first seen.
				if (changes.Count == 0 || changes[changes.Count - 1].state != left)
				{
					changes.Add((GameManager.Instance.ElapsedTime, left));
				}
			}

			// Green 10 s, yellow 3 s, red while the other pair shows yellow and red, green and yellow, then
			// yellow and red 3 s.
			var next = new Dictionary<LightState, (LightState state, float seconds)>
			{
				[LightState.Green] = (LightState.Yellow, 10f),
				[LightState.Yellow] = (LightState.Red, 3f),
				[LightState.Red] = (LightState.YellowAndRed, 16f),
				[LightState.YellowAndRed] = (LightState.Green, 3f)
			};
			// Six entries give four checked transitions, one from each of the four states.
			Assert.True(changes.Count >= 6);
			// Entry 0 is the state at the first frame, so its start time is unknown and the loop
			// begins at 1. Each pass compares an entry with the next one. For example, green seen
			// at t must turn yellow at t + 10, within 0.15 s, which allows one 0.1 s frame of lag.
			for (int i = 1; i < changes.Count - 1; i++)
			{
				Assert.Equal(next[changes[i].state].state, changes[i + 1].state);
				Assert.Equal(next[changes[i].state].seconds, changes[i + 1].time - changes[i].time, 0.15);
			}
		}

		[Fact]
		public void AlwaysGreenCrossingHidesItsLightsAndStaysGreen()
		{
			// In a normal cycle, 20 s would already have left green twice.
			var scene = Play.Load(allwaysGreen: true);
			scene.Run(20f);

			Assert.False(scene.crossing.bottomLights.gameObject.activeSelf);
			Assert.All(scene.crossing.lightsStates, state => Assert.Equal(LightState.Green, state));
		}

		[Fact]
		public void CarIsAdmittedOnGreenAndQueuedOnRed()
		{
			// Starting on left green, a LeftIn car gets in, a BottomIn car is queued, and a car
			// asking from TopOut is refused without being queued.
			var scene = Play.Load();
			scene.RunUntil(() => Light(scene, CrossroadSide.Left) == LightState.Green);
			var admitted = scene.AddCar("Admitted", "LeftIn", 2, Direction.Straight, "RightOut");
			var queued = scene.AddCar("Queued", "BottomIn", 2, Direction.Straight, "TopOut");
			var elsewhere = scene.AddCar("Elsewhere", "TopOut", 0, Direction.Straight);

			Assert.True(scene.Ask(admitted, "LeftIn"));
			Assert.True(admitted.OnCrossroad);
			Assert.False(scene.Ask(queued, "BottomIn"));
			Assert.True(queued.WaitingOnCrossroad);
			Assert.False(scene.Ask(elsewhere, "TopOut"));
			Assert.False(elsewhere.WaitingOnCrossroad || elsewhere.OnCrossroad);
		}

		[Fact]
		public void RightOfWayDependsOnTheTurn()
		{
			// A car on the crossing from side+1 blocks.
			AssertBlocks("RightIn", Direction.Straight, "LeftOut", "BottomIn", Direction.Straight, "TopOut");
			// An oncoming car going straight blocks a left turn.
			AssertBlocks("TopIn", Direction.Straight, "BottomOut", "BottomIn", Direction.Left, "LeftOut");
			// A right turn waits for cars going straight from the lanes below its groupType.
			AssertBlocks("BottomIn", Direction.Straight, "TopOut", "BottomIn2", Direction.Right, "RightOut");
		}

		/// <summary>
		/// Uses an always-green scene so only right of way decides. The first car is admitted, and
		/// the second must be refused with waitingFor pointing at it.
		/// </summary>
		private static void AssertBlocks(string onLane, Direction onTurn, string onNext, string lane, Direction turn, string next)
		{
			var scene = Play.Load(allwaysGreen: true);
			var onCrossing = scene.AddCar("OnCrossing", onLane, 2, onTurn, onNext);
			var asking = scene.AddCar("Asking", lane, 2, turn, next);
			Assert.True(scene.Ask(onCrossing, onLane));
			Assert.False(scene.Ask(asking, lane));
			Assert.Same(onCrossing, asking.waitingFor);
		}

		[Fact]
		public void TwoLanesAreNotLetIntoTheSameOutgoingGroup()
		{
			var scene = Play.Load(allwaysGreen: true);
			var first = scene.AddCar("First", "LeftIn", 2, Direction.Left, "TopOut");
			var second = scene.AddCar("Second", "RightIn", 2, Direction.Right, "TopOut");
			// Both cars are headed for TopOut, so the second is refused while the first is on the
			// crossing.
			Assert.True(scene.Ask(first, "LeftIn"));
			// The first car drives on into TopOut.
			first.route.RemoveAt(0);

			Assert.False(scene.Ask(second, "RightIn"));
			// Removing the blocker admits the waiting car straight away, with no second Ask.
			scene.crossing.RemoveCarFromCrossRoad(first);
			Assert.True(second.OnCrossroad);
		}

		[Fact]
		public void QueuedCarsAreReleasedFrontToBackWhenTheirLightTurnsGreen()
		{
			var scene = Play.Load();
			scene.RunUntil(() => Light(scene, CrossroadSide.Left) == LightState.Green);
			var front = scene.AddCar("Front", "BottomIn", 2, Direction.Straight, "TopOut");
			var back = scene.AddCar("Back", "BottomIn", 1, Direction.Straight, "TopOut");
			var gone = scene.AddCar("Gone", "BottomIn", 0, Direction.Straight, "TopOut");
			foreach (var car in new[] { front, back, gone })
			{
				// Braking is set so the release can be seen clearing it.
				car.Braking = true;
				Assert.False(scene.Ask(car, "BottomIn"));
			}
			// A car removed from the queue is skipped when the light turns green.
			scene.crossing.RemoveCarFromWaiting(gone);
			Assert.False(gone.WaitingOnCrossroad);

			scene.RunUntil(() => Light(scene, CrossroadSide.Bottom) == LightState.Green);
			Assert.True(front.OnCrossroad && back.OnCrossroad);
			Assert.False(front.Braking || back.Braking || front.WaitingOnCrossroad || back.WaitingOnCrossroad);
			Assert.False(gone.OnCrossroad);

			// Leaving the crossing clears OnCrossroad.
			scene.crossing.RemoveCarFromCrossRoad(front);
			Assert.False(front.OnCrossroad);
		}

		[Fact]
		public void ReleaseStopsAtTheFirstBlockedCarUntilTheCrossingClears()
		{
			var scene = Play.Load();
			scene.RunUntil(() => Light(scene, CrossroadSide.Left) == LightState.Green);
			var turning = scene.AddCar("Turning", "BottomIn", 2, Direction.Left, "LeftOut");
			var behind = scene.AddCar("Behind", "BottomIn", 1, Direction.Straight, "TopOut");
			var oncoming = scene.AddCar("Oncoming", "TopIn", 2, Direction.Straight, "BottomOut");
			scene.Ask(turning, "BottomIn");
			scene.Ask(behind, "BottomIn");
			scene.Ask(oncoming, "TopIn");

			// Bottom is released before Top: the left turn waits for the queued oncoming car, and
			// the car behind it does not pass.
			scene.RunUntil(() => Light(scene, CrossroadSide.Bottom) == LightState.Green);
			Assert.True(oncoming.OnCrossroad);
			Assert.True(turning.WaitingOnCrossroad && behind.WaitingOnCrossroad);

			// Once the oncoming car is gone, both queued cars enter at once.
			scene.crossing.RemoveCarFromCrossRoad(oncoming);
			Assert.True(turning.OnCrossroad && behind.OnCrossroad);
		}

		[Fact]
		public void QueuesAreClearedOnVehicleLoadAndRebuiltWhenRecordingResumes()
		{
			var scene = Play.Load();
			scene.RunUntil(() => Light(scene, CrossroadSide.Left) == LightState.Green);
			var car = scene.AddCar("Waiting", "BottomIn", 2, Direction.Straight, "TopOut");
			scene.Ask(car, "BottomIn");

			// Assigning the vehicle clears the queue, so the car is no longer waiting.
			GameManager.Instance.Vehicle = scene.vehicle;
			// Rewinding is not a resync.
			scene.recorder.State = GameStateRecorder.RecorderState.Rewinding;
			scene.RunUntil(() => Light(scene, CrossroadSide.Bottom) == LightState.Green);
			Assert.False(car.OnCrossroad);

			// After the switch back to Recording, the queue is rebuilt and the car gets in once
			// its side is green.
			scene.recorder.State = GameStateRecorder.RecorderState.Recording;
			scene.RunUntil(() => car.OnCrossroad);
		}

		[Fact]
		public void ValidationSizesTheBoxAndPlacesTheLightsThenAwakeShrinksTheBox()
		{
			// The loaded scene gives a 6.5 × 6.5 box with the lights 4.5 out on x and z.
			var scene = Play.Load();
			var box = scene.crossing.GetComponent<BoxCollider>();
			Assert.Equal(6.5f, box.size.x, 3);
			Assert.Equal(6.5f, box.size.z, 3);
			Assert.Equal(new Vector3(4.5f, 0f, -4.5f), scene.crossing.bottomLights.position);
			Assert.Equal(new Vector3(-4.5f, 0f, 4.5f), scene.crossing.topLights.position);

			// Each lights coordinate is half the range plus 1.25. With x = 8.5 this gives 4.25 +
			// 1.25 = 5.5, while z stays 3.25 + 1.25 = 4.5.
			scene.crossing.connectionRange = new Vector2(8.5f, 6.5f);
			scene.crossing.gameObject.SendMessage("OnValidate");
			// Checked exactly, with no tolerance, because the box takes the new range's x as its
			// width.
			Assert.Equal(8.5f, box.size.x);
			Assert.Equal(5.5f, scene.crossing.bottomLights.position.x, 3);
			Assert.Equal(-4.5f, scene.crossing.bottomLights.position.z, 3);
		}
	}
}

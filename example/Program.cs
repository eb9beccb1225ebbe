using System;
using System.Collections.Generic;
using System.Linq;
using ParkingGame.Gameplay;
using ParkingGame.Traffic_v2;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// The start: builds the example scene and plays 45 seconds of it at 10 frames a second,
	/// printing what the crossing, the traffic cars and the GPS do.
	/// </summary>
	public static class Program
	{
		private const float DeltaTime = 0.1f;

		private static ExampleScene _scene;
		private static readonly Dictionary<TrafficCarBehaviour, float> OnCrossing = new Dictionary<TrafficCarBehaviour, float>();
		private static readonly List<TrafficCarBehaviour> Waiting = new List<TrafficCarBehaviour>();

		public static void Main()
		{
			_scene = ExampleScene.Build();
			var crossing = _scene.crossing;
			var gps = _scene.gps;
			Print($"crossing box {crossing.GetComponent<BoxCollider>().size}, light sets at " +
			      string.Join(" ", new[] { crossing.bottomLights, crossing.rightLights, crossing.topLights, crossing.leftLights }.Select(l => l.position)));
			gps.onPatchChanged += () => Print($"GPS map path changed: {gps.pathPointsPositions.Count} points from {gps.pathPointsPositions.FirstOrDefault()} to {gps.pathPointsPositions.LastOrDefault()}");

			string lights = null;
			TrafficCarBehaviour crashed = null;
			for (int frame = 1; frame <= 450; frame++)
			{
				float t = frame * DeltaTime;
				var vehicle = _scene.vehicle.transform;
				if (vehicle.position.z < 22f)
				{
					vehicle.position += Vector3.forward * (5f * DeltaTime);
				}
				_scene.Frame(DeltaTime);

				string now = string.Join(" ", Enumerable.Range(0, 4).Select(i => $"{(CrossroadSide)i}={crossing.lightsStates[i]}"));
				if (now != lights)
				{
					lights = now;
					var lamps = crossing.bottomLights.gameObject.transform;
					Print($"lights {now}; bottom lamps on: " +
					      string.Join(",", new[] { "RED", "ORANGE", "GREEN" }.Where(n => lamps.FindChild(n).GetComponent<Renderer>().enabled)));
				}

				if (frame == 5)
				{
					gps.FindAndSetTargetPoint(new Vector3(2f, 0f, 30f), 10f);
					Print($"GPS target: {Lane(gps.TargetPoint)} point {gps.TargetPoint.pointId}, markers at {gps.destinationTargetMinimap.transform.position}");
				}
				if (frame == 10)
				{
					Ask(_scene.AddCar("A", "BottomIn", 2, Direction.Straight, "TopOut"), "BottomIn");
					Ask(_scene.AddCar("A2", "BottomIn", 1, Direction.Right, "RightOut"), "BottomIn");
					Ask(_scene.AddCar("B", "LeftIn", 2, Direction.Straight, "RightOut"), "LeftIn");
					Ask(_scene.AddCar("B2", "LeftIn", 1, Direction.Left, "TopOut"), "LeftIn");
				}
				if (frame % 20 == 0 && frame <= 160)
				{
					Print($"GPS route {string.Join(" > ", gps.path.Select(g => g.name))}; vehicle on {Lane(gps.ClosestPoint)} point {gps.ClosestPoint?.pointId}, " +
					      $"time on curve {gps.TimeOnCurve:0.00}, on crossroad {gps.isPlayerOnCrossroad}, upstream {gps.isPlayerDrivingUpstream}; " +
					      $"arrows shown {Arrows(null)}, highlighted {Arrows(gps.highlightArrowMaterial)}");
				}
				if (frame == 200)
				{
					// A car queues at a red light; then the vehicle is loaded again and the game rewinds.
					var red = (CrossroadSide)crossing.lightsStates.FindIndex(s => s == TrafficCrossing.LightState.Red);
					Ask(_scene.AddCar("C", red + "In", 2, Direction.Straight, (CrossroadSide)(((int)red + 2) % 4) + "Out"), red + "In");
					GameManager.Instance.Vehicle = _scene.vehicle;
					Print("vehicle loaded again: crossing queues cleared");
					_scene.recorder.State = GameStateRecorder.RecorderState.Rewinding;
					_scene.recorder.State = GameStateRecorder.RecorderState.Recording;
					Print($"rewind finished: crossing queues rebuilt from {_scene.trafficManager.activeTrafficCars.Count} active cars");
				}
				if (frame == 250)
				{
					crashed = _scene.AddCar("D", "RightIn", 2, Direction.Straight, "LeftOut");
					Ask(crashed, "RightIn");
					crashed.Crashed = true;
					crashed.transform.FindChild("Body").gameObject.SendMessage("OnBecameInvisible");
					Print("D crashed and left the view");
				}
				if (crashed != null && !crashed.gameObject.activeSelf)
				{
					Print($"D despawned: active {crashed.gameObject.activeSelf}, in active cars {_scene.trafficManager.activeTrafficCars.Contains(crashed)}, " +
					      $"on crossing {crashed.OnCrossroad}, waiting {crashed.WaitingOnCrossroad}");
					crashed = null;
				}

				Follow(crossing, t);
			}

			gps.gameObject.SendMessage("OnDrawGizmos");
			Print($"GPS gizmos drawn, last in {Gizmos.color.r:0} {Gizmos.color.g:0} {Gizmos.color.b:0}");
		}

		private static void Ask(TrafficCarBehaviour car, string lane)
		{
			bool free = _scene.Ask(car, lane);
			Print(free ? $"{car.name} ({car.CarTurnDirection}) admitted from {lane}"
				: $"{car.name} ({car.CarTurnDirection}) queued on {lane}, waiting for {(car.waitingFor != null ? car.waitingFor.name : "the light")}");
			if (!free)
			{
				car.Braking = true;
				Waiting.Add(car);
			}
		}

		// Plays the cars' part: a car released from its queue drives across and leaves the crossing after 2 s.
		private static void Follow(TrafficCrossing crossing, float t)
		{
			foreach (var car in _scene.trafficManager.activeTrafficCars.Where(c => c.OnCrossroad && !OnCrossing.ContainsKey(c)).ToList())
			{
				OnCrossing[car] = t;
				if (Waiting.Remove(car))
				{
					Print($"{car.name} released (braking {car.Braking})");
				}
			}
			foreach (var car in OnCrossing.Where(c => c.Key.OnCrossroad && t - c.Value >= 2f).Select(c => c.Key).ToList())
			{
				car.route.RemoveAll(p => p.groupId == car.route[0].groupId);
				crossing.RemoveCarFromCrossRoad(car);
				Print($"{car.name} left the crossing");
			}
		}

		private static string Lane(TrafficPointData point)
		{
			return point != null ? _scene.trafficManager.trafficGroups[point.groupId].name : "none";
		}

		private static int Arrows(Material material)
		{
			return _scene.Arrows().Count(r => r.enabled && (material == null || r.sharedMaterial == material));
		}

		private static void Print(string text)
		{
			Console.WriteLine($"[{GameManager.Instance.ElapsedTime,5:0.0}s] {text}");
		}
	}
}

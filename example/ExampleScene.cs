using System.Collections.Generic;
using ParkingGame.Gameplay;
using ParkingGame.Traffic_v2;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// Builds in code the scene that the game would load: the managers, the GPS, one four-way
	/// crossing with its lanes, and the player's vehicle. It also plays the physics' part, telling
	/// the vehicle when it enters or leaves the crossing's box.
	/// </summary>
	public class ExampleScene
	{
		public GameObject root;
		public TrafficManager trafficManager;
		public GameStateRecorder recorder;
		public TrafficGPS gps;
		public TrafficCrossing crossing;
		public GameObject vehicle;
		public readonly Dictionary<string, TrafficLineGroup> lanes = new Dictionary<string, TrafficLineGroup>();

		private bool _vehicleInCrossing;

		// Where each side's lanes meet the crossing, with the direction of travel towards it.
		private static readonly Vector3[] SideDirection =
		{
			new Vector3(0f, 0f, 1f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, -1f), new Vector3(1f, 0f, 0f)
		};

		/// <summary>
		/// Builds the scene inactive, sets its fields as the editor would, switches it on, runs the
		/// first frame, in which the level reports that it has loaded, and sets the player's vehicle.
		/// </summary>
		public static ExampleScene Build(bool allwaysGreen = false)
		{
			var scene = new ExampleScene();
			scene.root = new GameObject("Level");
			scene.root.SetActive(false);

			scene.Add<GameManager>("GameManager");
			scene.trafficManager = scene.Add<TrafficManager>("TrafficManager");
			scene.recorder = scene.Add<GameStateRecorder>("GameStateRecorder");

			var arrow = new GameObject("Arrow");
			arrow.AddComponent<Renderer>();
			scene.gps = scene.Add<TrafficGPS>("GPS");
			scene.gps.arrowPrefab = arrow;
			scene.gps.defaultArrowMaterial = new Material { name = "ArrowDefault" };
			scene.gps.highlightArrowMaterial = new Material { name = "ArrowHighlight" };
			scene.gps.destinationTargetMinimap = scene.Add<GPSMarker>("MinimapMarker");
			scene.gps.destinationTargetMap = scene.Add<GPSMarker>("MapMarker");
			scene.gps.useMap = true;

			scene.BuildCrossing(allwaysGreen);

			scene.vehicle = scene.Child("PlayerVehicle", scene.root.transform);
			scene.vehicle.transform.position = new Vector3(2f, 0f, -40f);

			scene.root.SetActive(true);
			Engine.RunFrame(0.1f);
			GameManager.Instance.Vehicle = scene.vehicle;
			return scene;
		}

		private void BuildCrossing(bool allwaysGreen)
		{
			crossing = Add<TrafficCrossing>("Crossing");
			crossing.allwaysGreen = allwaysGreen;
			var lights = new Transform[4];
			for (int side = 0; side < 4; side++)
			{
				lights[side] = Child(((CrossroadSide)side) + "Lights", crossing.transform).transform;
				foreach (var lamp in new[] { "RED", "ORANGE", "GREEN" })
				{
					Child(lamp, lights[side]).AddComponent<Renderer>();
				}
			}
			crossing.bottomLights = lights[0];
			crossing.rightLights = lights[1];
			crossing.topLights = lights[2];
			crossing.leftLights = lights[3];
			// The editor validates the crossing when its range is set.
			crossing.gameObject.SendMessage("OnValidate");

			for (int side = 0; side < 4; side++)
			{
				// Traffic keeps to the right: incoming lanes 2 units right of the centre line.
				Vector3 dir = SideDirection[side];
				Vector3 right = new Vector3(dir.z, 0f, -dir.x) * 2f;
				var incoming = Lane((CrossroadSide)side + "In", right - dir * 45f, right - dir * 5f);
				incoming.incomingSide = (CrossroadSide)side;
				incoming.crossing = crossing;
				crossing.IncommingGroups((CrossroadSide)side).Add(incoming);
				var outgoing = Lane((CrossroadSide)side + "Out", -right - dir * 5f, -right - dir * 45f);
				outgoing.outgoingSide = (CrossroadSide)side;
				crossing.OutgoingGroups((CrossroadSide)side).Add(outgoing);
			}

			// A second incoming lane on the bottom side, for going straight or turning right.
			var secondLane = Lane("BottomIn2", new Vector3(4f, 0f, -45f), new Vector3(4f, 0f, -5f));
			secondLane.groupType = 1;
			secondLane.crossing = crossing;
			crossing.bottomSideIncomming.Add(secondLane);
			Connect(secondLane, "TopOut", Direction.Straight);
			Connect(secondLane, "RightOut", Direction.Right);

			for (int side = 0; side < 4; side++)
			{
				var incoming = lanes[(CrossroadSide)side + "In"];
				Connect(incoming, (CrossroadSide)((side + 2) % 4) + "Out", Direction.Straight);
				Connect(incoming, (CrossroadSide)((side + 1) % 4) + "Out", Direction.Right);
				Connect(incoming, (CrossroadSide)((side + 3) % 4) + "Out", Direction.Left);
				// Turning around on the crossing, and at the far end of the road.
				Connect(incoming, (CrossroadSide)side + "Out", Direction.Left);
				Connect(lanes[(CrossroadSide)side + "Out"], (CrossroadSide)side + "In", Direction.Left);
			}
		}

		private TrafficLineGroup Lane(string name, Vector3 from, Vector3 to)
		{
			var lane = Add<TrafficLineGroup>(name);
			for (int i = 0; i < 3; i++)
			{
				lane.points.Add(new TrafficPointData { position = Vector3.Lerp(from, to, i / 2f) });
			}
			lanes[name] = lane;
			return lane;
		}

		private void Connect(TrafficLineGroup from, string to, Direction direction)
		{
			Vector3 last = from.points[2].position;
			Vector3 first = lanes[to].points[0].position;
			bool alongZ = last.z * last.z > last.x * last.x;
			from.NextGroups.Add(new GroupConnection
			{
				group = lanes[to],
				direction = direction,
				transitionType = direction == Direction.Straight ? TransitionType.Line : TransitionType.CurveBezier2,
				// The turn bends round the corner where the two lanes would meet.
				curvePoint = alongZ ? new Vector3(last.x, 0f, first.z) : new Vector3(first.x, 0f, last.z)
			});
		}

		/// <summary>
		/// Spawns a traffic car on a lane point, with a route through the given lanes, and a body
		/// with a renderer on a child object.
		/// </summary>
		public TrafficCarBehaviour AddCar(string name, string lane, int point, Direction turn, params string[] nextLanes)
		{
			var go = Child(name, root.transform);
			go.transform.position = lanes[lane].points[point].cachedGlobalPosition;
			var car = go.AddComponent<TrafficCarBehaviour>();
			car.CarTurnDirection = turn;
			car.route.AddRange(lanes[lane].points.GetRange(point, 3 - point));
			foreach (var next in nextLanes)
			{
				car.route.AddRange(lanes[next].points);
			}
			var body = Child("Body", go.transform);
			body.AddComponent<Renderer>();
			body.AddComponent<TrafficCarBody>();
			return car;
		}

		/// <summary>
		/// The car at the stop line asks its crossing to let it through.
		/// </summary>
		public bool Ask(TrafficCarBehaviour car, string lane)
		{
			car.RouteWrapper.lastCrossing = crossing;
			return crossing.IsCrossroadFree(lanes[lane], car);
		}

		/// <summary>
		/// The renderers of the GPS's pooled arrows.
		/// </summary>
		public Renderer[] Arrows()
		{
			var pool = gps.transform;
			var renderers = new Renderer[pool.childCount];
			for (int i = 0; i < renderers.Length; i++)
			{
				renderers[i] = pool.GetChild(i).GetComponent<Renderer>();
			}
			return renderers;
		}

		/// <summary>
		/// Runs one frame, then sends the vehicle the trigger messages for the crossing's box.
		/// </summary>
		public void Frame(float deltaTime)
		{
			Engine.RunFrame(deltaTime);

			Vector3 offset = vehicle.transform.position - crossing.transform.position;
			Vector3 half = crossing.GetComponent<BoxCollider>().size * 0.5f;
			bool inside = offset.x * offset.x <= half.x * half.x && offset.z * offset.z <= half.z * half.z;
			if (inside != _vehicleInCrossing)
			{
				_vehicleInCrossing = inside;
				vehicle.SendMessage(inside ? "OnTriggerEnter" : "OnTriggerExit", crossing.GetComponent<BoxCollider>());
			}
		}

		private T Add<T>(string name) where T : Component, new()
		{
			return Child(name, root.transform).AddComponent<T>();
		}

		private GameObject Child(string name, Transform parent)
		{
			var go = new GameObject(name);
			go.transform.parent = parent;
			return go;
		}
	}
}

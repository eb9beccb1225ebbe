/*
 * Runs one four-way crossing of the traffic system: it cycles the traffic lights, keeps per-side
 * and per-lane lists of cars waiting at and driving through the crossing, and decides whether a
 * car may enter. Awake collects the light renderers, and Start builds the lane-indexed
 * dictionaries from the sorted incoming groups, so both must run before any admission request.
 * IsCrossroadFree either registers a car on the crossroad or queues it. Update turns lights green
 * and releases queued cars, and RemoveCarFromCrossRoad frees room and releases more. Every
 * admission passes through CanDrive, which checks the exit group first and then the conflicts for
 * the car's turn direction.
 */
using ParkingGame.Gameplay;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ParkingGame.Traffic_v2
{
    /// <summary>
    /// Class that handles the crossing in traffic system.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public class TrafficCrossing : MonoBehaviour
    {
        #region Variables
        /// <summary>
        /// Light holder for one side, expected to have children named RED, ORANGE and GREEN whose
        /// renderers Awake collects. Any holder may be null, in which case that side has no visible
        /// lights and its renderer entries are null.
        /// </summary>
        [HideInInspector]
        public Transform bottomLights;
        [HideInInspector]
        public Transform rightLights;
        [HideInInspector]
        public Transform topLights;
        [HideInInspector]
        public Transform leftLights;

        /// <summary>
        /// YellowAndRed switches on both the red and the yellow renderers and is drawn red by
        /// GetLightColor; Update gives it to the pair of sides that is about to turn green.
        /// </summary>
        public enum LightState
        {
            /// <summary>
            /// Stop, wait until further notice. 
            /// </summary>
            Red,
            /// <summary>
            /// Go, go, go if there are no other cars on the crossroad.
            /// </summary>
            Green,
            /// <summary>
            /// Prepare For action.
            /// </summary>
            Yellow,
            /// <summary>
            /// Prepare For action.
            /// </summary>
            YellowAndRed
        }
        /// <summary>
        /// One state per side, indexed by the integer value of CrossroadSide. Start adds exactly
        /// four entries, so a read before Start sees an empty list, for which GetLightColor returns
        /// green.
        /// </summary>
        [HideInInspector]
        public List<LightState> lightsStates = new List<LightState>();
        /// <summary>
        /// Renderers in the order Awake adds them: bottom, right, top, left. UpdateLightObjects
        /// drives the renderer at position i from lightsStates[i]. An entry is null when that side
        /// has no light holder.
        /// </summary>
        private List<Renderer> _redLights;
        private List<Renderer> _yellowLights;
        private List<Renderer> _greenLights;
        /// <summary>
        /// Whole-number offset from 0 to 4, added to the game time so that crossings do not all
        /// switch their lights at the same moment.
        /// </summary>
        private int _timeOffset;

        /// <summary>
        /// Lanes entering the crossing on each side. Start drops null entries and sorts each list
        /// by groupType in ascending order. A lane's position in this sorted list is the line index
        /// used as the key in carQueue and carsOnCrossroad.
        /// </summary>
        public List<TrafficLineGroup> leftSideIncomming = new List<TrafficLineGroup>();
        public List<TrafficLineGroup> rightSideIncomming = new List<TrafficLineGroup>();
        public List<TrafficLineGroup> topSideIncomming = new List<TrafficLineGroup>();
        public List<TrafficLineGroup> bottomSideIncomming = new List<TrafficLineGroup>();

        /// <summary>
        /// Lanes leaving the crossing on each side, returned by OutgoingGroups. The exit conflicts
        /// below are found through each car's route group rather than through these lists.
        /// </summary>
        public List<TrafficLineGroup> leftSideOutgoing = new List<TrafficLineGroup>();
        public List<TrafficLineGroup> rightSideOutgoing = new List<TrafficLineGroup>();
        public List<TrafficLineGroup> topSideOutgoing = new List<TrafficLineGroup>();
        public List<TrafficLineGroup> bottomSideOutgoing = new List<TrafficLineGroup>();

        [HideInInspector]
        public List<TrafficPoint> outgoingPoints = new List<TrafficPoint>();

        /// <summary>
        /// A multiplayer for the curve points, used to make turns tighter, global tightenss of the road.
        /// </summary>
        public float curvePointMultipler = 1f;

        /// <summary>
        /// A range of connectable points, distance in X and Z axis for which gizmo points are connected to the crossing.
        /// Used to recalculate gizmo lights and crossing size.
        /// </summary>
        [Space]
        public Vector2 connectionRange = new Vector2(10f, 10f);

        /// <summary>
        /// Should the cars be allowed to turn around via GPS path?
        /// </summary>
        public bool allowGPSPathTurnAround = true;
        #endregion

        #region Caching
        [HideInInspector]
        public TrafficLineGroup[] pavementConnections = new TrafficLineGroup[4];
        public PavementConnectionType pavementConnectionType = PavementConnectionType.FourSide;
        #endregion

        #region Caches
        /// <summary>
        /// Cars stopped before the crossing, keyed by entry side and then by line index. The order
        /// of each list is the release order: NotifySingleSideLine lets cars go from the front and
        /// stops at the first blocked one. Cars are appended as they arrive, and after a rewind the
        /// lists are re-sorted nearest first.
        /// </summary>
        private Dictionary<CrossroadSide, Dictionary<int, List<TrafficCarBehaviour>>> carQueue = new Dictionary<CrossroadSide, Dictionary<int, List<TrafficCarBehaviour>>>();
        /// <summary>
        /// Cars currently driving through, keyed the same way. AddCarToQueue refuses cars that are
        /// already here, and each release removes the car from the queue, so a lane never lists a
        /// car in both structures once a release finishes.
        /// </summary>
        private Dictionary<CrossroadSide, Dictionary<int, List<TrafficCarBehaviour>>> carsOnCrossroad = new Dictionary<CrossroadSide, Dictionary<int, List<TrafficCarBehaviour>>>();
        #endregion

        /// <summary>
        /// When set, every light state is Green from Start on, Update does nothing, and Awake hides
        /// the light objects. The turn checks then also give way to queued non-straight cars from
        /// the side at offset +1.
        /// </summary>
        [HideInInspector]
        public bool allwaysGreen;
        /// <summary>
        /// True means the Left/Right pair gets the current phase colour; false means Top/Bottom. It
        /// follows the parity of the number of whole light cycles elapsed.
        /// </summary>
        bool _whichLine = true;
        /// <summary>
        /// Phase applied last: 0 yellow-and-red, 1 yellow, 2 green. The value -1 makes Update
        /// reapply the lights on its next call, which Clear and OnStopRewind rely on.
        /// </summary>
        int _currentMode = -1;

        /// <summary>
        /// The gizmo color in editor.
        /// </summary>
        public Color gizmoColor;

        // we will need this to make it work correctly after awake, lol
        bool _notify = false;

        #region Methods
        /// <summary>
        /// Runs before Start. The collider is shrunk at run time, so the area used during play is
        /// smaller than the connectionRange set in the editor.
        /// </summary>
        private void Awake()
        {
            // Random.Range with integer bounds excludes the maximum, so the offset is 0, 1, 2, 3
            // or 4.
            _timeOffset = UnityEngine.Random.Range(0, 5);
            _redLights = new List<Renderer>();
            _yellowLights = new List<Renderer>();
            _greenLights = new List<Renderer>();

            // Each side adds exactly one entry to each of the three lists, null when its holder is
            // missing, so every list ends with four entries in a fixed order.
            _redLights.Add(bottomLights != null ? bottomLights.FindChild("RED").gameObject.GetComponent<Renderer>() : null);
            _yellowLights.Add(bottomLights != null ? bottomLights.FindChild("ORANGE").gameObject.GetComponent<Renderer>() : null);
            _greenLights.Add(bottomLights != null ? bottomLights.FindChild("GREEN").gameObject.GetComponent<Renderer>() : null);

            _redLights.Add(rightLights != null ? rightLights.FindChild("RED").gameObject.GetComponent<Renderer>() : null);
            _yellowLights.Add(rightLights != null ? rightLights.FindChild("ORANGE").gameObject.GetComponent<Renderer>() : null);
            _greenLights.Add(rightLights != null ? rightLights.FindChild("GREEN").gameObject.GetComponent<Renderer>() : null);

            _redLights.Add(topLights != null ? topLights.FindChild("RED").gameObject.GetComponent<Renderer>() : null);
            _yellowLights.Add(topLights != null ? topLights.FindChild("ORANGE").gameObject.GetComponent<Renderer>() : null);
            _greenLights.Add(topLights != null ? topLights.FindChild("GREEN").gameObject.GetComponent<Renderer>() : null);

            _redLights.Add(leftLights != null ? leftLights.FindChild("RED").gameObject.GetComponent<Renderer>() : null);
            _yellowLights.Add(leftLights != null ? leftLights.FindChild("ORANGE").gameObject.GetComponent<Renderer>() : null);
            _greenLights.Add(leftLights != null ? leftLights.FindChild("GREEN").gameObject.GetComponent<Renderer>() : null);

            var collider = GetComponent<BoxCollider>();
            // All three axes are scaled; for example a 10 x 2 x 10 collider becomes 6.5 x 1.3 x
            // 6.5.
            collider.size = collider.size * 0.65f;

            if (allwaysGreen)
            {
                if (bottomLights != null)
                    bottomLights.gameObject.SetActive(false);

                if (rightLights != null)
                    rightLights.gameObject.SetActive(false);

                if (topLights != null)
                    topLights.gameObject.SetActive(false);

                if (leftLights != null)
                    leftLights.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Unity runs this after Awake and before the first Update, so lightsStates already has its
        /// four entries when Update or SetLightStates index it.
        /// </summary>
        private void Start()
        {
            #region Sanitize Input and Sort the groups by their equivalence.
            // Null groups are removed before sorting because the comparer below reads groupType
            // from both arguments.
            leftSideIncomming.RemoveAll(g => g == null);
            rightSideIncomming.RemoveAll(g => g == null);
            topSideIncomming.RemoveAll(g => g == null);
            bottomSideIncomming.RemoveAll(g => g == null);

            // List.Sort is not stable, so groups with equal groupType may end up in either order,
            // and those final positions become the line indices.
            leftSideIncomming.Sort((g1, g2) => g1.groupType.CompareTo(g2.groupType));
            rightSideIncomming.Sort((g1, g2) => g1.groupType.CompareTo(g2.groupType));
            topSideIncomming.Sort((g1, g2) => g1.groupType.CompareTo(g2.groupType));
            bottomSideIncomming.Sort((g1, g2) => g1.groupType.CompareTo(g2.groupType));
            #endregion

            // Casting 0 to 3 to CrossroadSide creates one light state and one pair of lane
            // dictionaries per side.
            for (int i = 0; i < 4; ++i)
            {
                // are we all-ways green or get on the usual pattern? all-ways green for intersections, otheerwise by-pattern.
                lightsStates.Add(allwaysGreen ? LightState.Green : LightState.Red);

                // construct the dictionaries
                CrossroadSide side = (CrossroadSide)i;
                carQueue.Add(side, new Dictionary<int, List<TrafficCarBehaviour>>());
                carsOnCrossroad.Add(side, new Dictionary<int, List<TrafficCarBehaviour>>());
                // Keys run from 0 to Count - 1 of the cleaned and sorted incoming list, matching
                // the IndexOf lookups used everywhere else.
                for (int j = 0; j < IncommingGroups(side).Count; ++j)
                {
                    carQueue[side].Add(j, new List<TrafficCarBehaviour>());
                    carsOnCrossroad[side].Add(j, new List<TrafficCarBehaviour>());
                }
            }

            // The lists are rebuilt when the recorder changes state (only Recording acts) and
            // emptied when a vehicle is loaded.
            GameStateRecorder.Instance.StateChanged += OnStopRewind;

            GameManager.Instance.VehicleLoaded += Clear;
        }

        #region Helper Methods
        /// <summary>
        /// Any value other than Left, Right or Top maps to the bottom list.
        /// </summary>
        public List<TrafficLineGroup> IncommingGroups(CrossroadSide side)
        {
            switch (side)
            {
                case CrossroadSide.Left:
                    return leftSideIncomming;
                case CrossroadSide.Right:
                    return rightSideIncomming;
                case CrossroadSide.Top:
                    return topSideIncomming;
                default:
                    return bottomSideIncomming;
            }
        }

        /// <summary>
        /// Mirrors IncommingGroups: any value other than Left, Right or Top maps to the bottom
        /// list.
        /// </summary>
        public List<TrafficLineGroup> OutgoingGroups(CrossroadSide side)
        {
            switch (side)
            {
                case CrossroadSide.Left:
                    return leftSideOutgoing;
                case CrossroadSide.Right:
                    return rightSideOutgoing;
                case CrossroadSide.Top:
                    return topSideOutgoing;
                default:
                    return bottomSideOutgoing;
            }
        }
        #endregion

        /// <summary>
        /// Clears the crossroad by removing all the references to cars and lanes.
        /// </summary>
        void Clear()
        {
            // Keeps the dictionary keys and only empties the lists, so later lookups by side and
            // line still succeed. The cars' OnCrossroad and WaitingOnCrossroad flags are not
            // changed here.
            for (int i = 0; i < 4; i++)
            {
                CrossroadSide side = (CrossroadSide)i;
                for (int j = 0; j < IncommingGroups(side).Count; ++j)
                {
                    carQueue [side] [j].Clear();
                    carsOnCrossroad [side] [j].Clear();
                }
            }

            // Forces the next Update to reapply the current light phase.
            _currentMode = -1;
        }

        /// <summary>
        /// Since we may all the cars at once - this method is called when rewind finishes. It registers all the cars of all the crossroads into their lists.
        /// </summary>
        /// <param name="state"></param>
        void OnStopRewind(GameStateRecorder.RecorderState state)
        {
            // Only a change into Recording rebuilds the lists; every other state leaves them as
            // they are.
            if (state != GameStateRecorder.RecorderState.Recording)
                return;

            Clear();

            // A car belongs here when its RouteWrapper's lastCrossing is this crossing and its
            // route is not empty. The groupId of the first route entry picks the incoming group.
            var cars = TrafficManager.Instance.activeTrafficCars;
            for (int i = 0; i < cars.Count; ++i)
            {
                if (cars[i].route.Count == 0 || cars[i].RouteWrapper.lastCrossing != this)
                    continue;

                var currentGroup = TrafficManager.Instance.trafficGroups[cars[i].route[0].groupId];
                if (currentGroup == null)
                {
                    continue;
                }
                // A group missing from the incoming list of its own side gives -1, and the car is
                // skipped.
                int j = IncommingGroups(currentGroup.incomingSide).IndexOf(currentGroup);
                if (j == -1)
                {
                    continue;
                }

                // OnCrossroad takes precedence over WaitingOnCrossroad. A car with neither flag is
                // left out of both lists.
                if (cars[i].OnCrossroad)
                {
                    carsOnCrossroad[currentGroup.incomingSide][j].Add(cars[i]);
                    cars[i].WaitingOnCrossroad = false;
                }
                else if (cars[i].WaitingOnCrossroad)
                {
                    carQueue[currentGroup.incomingSide][j].Add(cars[i]);
                }
            }
            // Each queue is sorted nearest first, measured from the crossing's pivot. For example,
            // cars 8 and 3 units away end up as [3, 8], so the closer car is released first.
            for (int s = 0; s < 4; ++s)
            {
                for (int c = 0; c < carQueue[(CrossroadSide)s].Count; ++c)
                {
                    carQueue[(CrossroadSide)s][c].Sort((p, q) =>
                    {
                        return Vector3.Distance(p.CarPosition, this.transform.position).CompareTo(Vector3.Distance(q.CarPosition, this.transform.position));
                    });
                }
            }
            _currentMode = -1;
        }

        /// <summary>
        /// Editor hook: sets the collider's X and Z size to connectionRange and moves each light
        /// holder by half the size change along its own diagonal. Example: size 10 x 10 and range
        /// 12 x 14 give dx 2 and dz 4, so the bottom lights move by (1, 0, -2) and the top lights
        /// by (-1, 0, 2).
        /// </summary>
        private void OnValidate()
        {
            var collider = GetComponent<BoxCollider>();

            var delta = collider.size;
            float dx = connectionRange.x - delta.x;
            float dz = connectionRange.y - delta.z;

            delta.x = connectionRange.x;
            delta.z = connectionRange.y;

            collider.size = delta;

            if (bottomLights != null)
                bottomLights.position += new Vector3(dx, 0f, -dz) / 2f;


            if (rightLights != null)
                rightLights.position += new Vector3(dx, 0f, dz) / 2f;


            if (topLights != null)
                topLights.position += new Vector3(-dx, 0f, dz) / 2f;


            if (leftLights != null)
                leftLights.position += new Vector3(-dx, 0f, -dz) / 2f;
        }

        #region Visual
        /// <summary>
        /// Returns green for an id that has no state, which is also the result before Start fills
        /// lightsStates. YellowAndRed is shown as red; magenta appears only for a value outside the
        /// four states.
        /// </summary>
        public Color GetLightColor(int id)
        {
            if (lightsStates == null || lightsStates.Count <= id)
                return Color.green;

            switch (lightsStates[id])
            {
                case LightState.Green:
                    return new Color(0f, 0.7f, 0f);
                case LightState.Red:
                    return Color.red;
                case LightState.Yellow:
                    return Color.yellow;
                case LightState.YellowAndRed:
                    return Color.red;
            }
            return Color.magenta;
        }
        #endregion
        /// <summary>
        /// Update the states of lights and do tasks based on that.
        /// </summary>
        void Update()
        {
            if (allwaysGreen) return;
            // Remainder of the offset game time within one light cycle. With greenLightTime 10 and
            // yellowLightTime 3, a remainder up to 10 is green (mode 2), above 10 up to 13 is
            // yellow (mode 1), and above 13 is yellow-and-red (mode 0) until the cycle wraps.
            float elapsed = (GameManager.Instance.ElapsedTime + _timeOffset) % TrafficManager.Instance.TotalLightsTimeCycle;

            if (elapsed > TrafficManager.Instance.greenLightTime + TrafficManager.Instance.yellowLightTime)
            {
                // Each branch acts only when a phase is entered, so the lights are set once per
                // phase rather than every frame.
                if (_currentMode != 0)
                {
                    _currentMode = 0;
                    // Parity of whole cycles. For example, an offset time of 35 with a 30-unit
                    // cycle gives 1, which is odd, so _whichLine is false and Top/Bottom is the
                    // lit pair.
                    _whichLine = (int)((GameManager.Instance.ElapsedTime + _timeOffset) / TrafficManager.Instance.TotalLightsTimeCycle) % 2 == 0;
                    _notify = true;
                    // The pair that was not lit in this cycle shows yellow-and-red and the lit
                    // pair goes Red. When the cycle wraps the parity flips, so this same pair
                    // becomes the green one.
                    SetLightStates(!_whichLine, LightState.YellowAndRed);
                }
            }
            else if (elapsed > TrafficManager.Instance.greenLightTime)
            {
                if (_currentMode != 1)
                {
                    _currentMode = 1;
                    _whichLine = (int)((GameManager.Instance.ElapsedTime + _timeOffset) / TrafficManager.Instance.TotalLightsTimeCycle) % 2 == 0;
                    _notify = true;
                    // The lit pair shows yellow and the other pair stays Red.
                    SetLightStates(_whichLine, LightState.Yellow);
                }
            }
            else
            {
                if (_currentMode != 2)
                {
                    _currentMode = 2;
                    _whichLine = (int)((GameManager.Instance.ElapsedTime + _timeOffset) / TrafficManager.Instance.TotalLightsTimeCycle) % 2 == 0;
                    SetLightStates(_whichLine, LightState.Green);
                    if (_notify)
                    {
                        // Releases queued cars on both sides of the newly green pair. The sides
                        // match the pair that SetLightStates has just lit for the same _whichLine.
                        NotifyWaitingCars(_whichLine ? CrossroadSide.Left : CrossroadSide.Bottom);
                        NotifyWaitingCars(_whichLine ? CrossroadSide.Right : CrossroadSide.Top);
                    }
                    _notify = false;
                }
            }
        }

        /// <summary>
        /// Changes of current state of lights and updates the lights.
        /// </summary>
        /// <param name="line">Which line changes</param>
        /// <param name="color">the current state.</param>
        void SetLightStates(bool line, LightState color)
        {
            // When line is true, Left and Right get the colour and Top and Bottom get Red; when
            // false, the reverse. All four entries are written on every call.
            lightsStates[(int)CrossroadSide.Left] = line ? color : LightState.Red;
            lightsStates[(int)CrossroadSide.Right] = line ? color : LightState.Red;
            lightsStates[(int)CrossroadSide.Top] = !line ? color : LightState.Red;
            lightsStates[(int)CrossroadSide.Bottom] = !line ? color : LightState.Red;

            UpdateLightObjects();
        }

        /// <summary>
        /// Method that switches the lights on and off. Is called after establishing the current colors for all 4 sides.
        /// </summary>
        void UpdateLightObjects()
        {
            // Indices without a renderer are skipped. Red is on for Red and YellowAndRed, yellow
            // for Yellow and YellowAndRed, and green only for Green.
            for (int i = 0; i < lightsStates.Count; ++i)
            {
                if (_redLights.Count > i && _redLights[i] != null)
                {
                    _redLights[i].enabled = lightsStates[i] == LightState.Red || lightsStates[i] == LightState.YellowAndRed;
                }
                if (_greenLights.Count > i && _greenLights[i] != null)
                {
                    _greenLights[i].enabled = lightsStates[i] == LightState.Green;
                }
                if (_yellowLights.Count > i && _yellowLights[i] != null)
                {
                    _yellowLights[i].enabled = lightsStates[i] == LightState.Yellow || lightsStates[i] == LightState.YellowAndRed;
                }
            }
        }

        /// <summary>
        /// Module that decides based on the states of queues and cars that are already crossing the crossroad, 
        /// if the calling car can "drive" to the crosspoint, if the light is green.
        /// </summary>
        /// <param name="group">Group that issues the permission request</param>
        /// <param name="car">Car that tries to get the permission</param>
        /// <returns>true if the calling car can proceed through the crosspoint.</returns>
        public bool IsCrossroadFree(TrafficLineGroup group, TrafficCarBehaviour car)
        {
            // A group that is not listed as incoming on its own side is refused outright, and the
            // car is neither queued nor registered.
            if (IncommingGroups(group.incomingSide).Contains(group))
            {
                int j = IncommingGroups(group.incomingSide).IndexOf(group);

                // A car already in this lane's queue is always refused here and stays queued; it
                // leaves the queue only through NotifySingleSideLine or RemoveCarFromWaiting.
                // Because CanDrive comes last, it is not evaluated when the light is not green or
                // the car is queued.
                bool canEnter = lightsStates[(int)group.incomingSide]
                    == LightState.Green
                    && !carQueue[group.incomingSide][j].Contains(car)
                    && (carQueue[group.incomingSide][j].IndexOf(car) < 1)
                    && CanDrive(car, j, group.incomingSide, true);
                
                // A refused car joins the back of the queue. An admitted car is registered on the
                // crossroad, which then counts against the CanDrive checks of other cars.
                if (!canEnter)
                {
                    AddCarToQueue(car, j, group.incomingSide);
                }
                else
                {
                    AddCarToCrossRoad(car, j, group.incomingSide);
                }
                return canEnter;
            }

            return false;
        }

        #region Manual Queue Adding
        private void AddCarToQueue(TrafficCarBehaviour car, int line, CrossroadSide side)
        {
            // Cars already on the crossroad or already queued in this lane are ignored, so
            // repeated requests neither duplicate entries nor change flags.
            if (!carsOnCrossroad[side][line].Contains(car) && !carQueue[side][line].Contains(car))
            {
                carQueue[side][line].Add(car);
                car.WaitingOnCrossroad = true;
                car.OnCrossroad = false;
            }
        }

        private void AddCarToCrossRoad(TrafficCarBehaviour car, int line, CrossroadSide side)
        {
            // Adds the car to the crossing list but leaves any queue entry in place;
            // NotifySingleSideLine removes those entries afterwards.
            if (!carsOnCrossroad[side][line].Contains(car))
            {
                carsOnCrossroad[side][line].Add(car);
                car.OnCrossroad = true;
                car.WaitingOnCrossroad = false;
            }
        }
        #endregion

        #region Queue Controls
        private void NotifySingleSideLine(int line, CrossroadSide side)
        {
            // The light is not checked here; Update and RemoveCarFromCrossRoad call this only for
            // sides that are green.
            for (int i = 0; i < carQueue[side][line].Count; ++i)
            {
                // With register false, the exit check uses the car's current route group. Each
                // released car already counts as on the crossroad when the next queued car is
                // checked, so one release can block the car behind it. The loop stops at the first
                // blocked car so that later cars cannot overtake it.
                if (CanDrive(carQueue[side][line][i], line, side, false))
                {
                    AddCarToCrossRoad(carQueue[side][line][i], line, side);
                    carQueue[side][line][i].NotifyIsGreenLight();
                }
                else
                {
                    break;
                }
            }

            // Queue entries are removed after the loop, because removing them inside it would
            // shift the indices under i. Every car in this lane's crossing list is removed from
            // the queue, not only the cars released in this call.
            for (int i = 0; i < carsOnCrossroad[side][line].Count; ++i)
            {
                carQueue[side][line].Remove(carsOnCrossroad[side][line][i]);
                carsOnCrossroad[side][line][i].WaitingOnCrossroad = false;
            }

        }

        public void NotifyWaitingCars(CrossroadSide side)
        {
            // Lanes are walked from the highest index down, which after Start's sort means the
            // highest groupType first. Cars released from earlier lanes then count against the
            // later ones.
            for (int i = IncommingGroups(side).Count - 1; i >= 0; --i)
            {
                NotifySingleSideLine(i, side);
            }
        }

        public void RemoveCarFromCrossRoad(TrafficCarBehaviour car)
        {
            // Relies on the OnCrossroad flag; a car whose flag is already false is not searched
            // for.
            if (!car.OnCrossroad) return;

            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < carsOnCrossroad[(CrossroadSide)i].Count; ++j)
                {
                    // After the first successful removal there is room on the crossing, so queued
                    // cars are re-checked on every side whose light is Green. With allwaysGreen,
                    // that is all four sides.
                    if (carsOnCrossroad[(CrossroadSide)i][j].Remove(car))
                    {
                        car.OnCrossroad = false;
                        for (int q = 0; q < 4; ++q)
                        {
                            if (lightsStates[q] == LightState.Green)
                            {
                                NotifyWaitingCars((CrossroadSide)q);
                            }
                        }

                        return;
                    }
                }
            }
        }

        public void RemoveCarFromWaiting(TrafficCarBehaviour car)
        {
            // Relies on WaitingOnCrossroad in the same way and stops at the first queue that held
            // the car.
            if (!car.WaitingOnCrossroad) return;

            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < carQueue[(CrossroadSide)i].Count; ++j)
                {

                    if (carQueue[(CrossroadSide)i][j].Remove(car))
                    {
                        car.WaitingOnCrossroad = false;
                        return;
                    }
                }
            }
        }
        #endregion

        #region Check Blocked Turns
        private bool CanDrive(TrafficCarBehaviour car, int line, CrossroadSide side, bool register)
        {
            // A car already registered in this lane is allowed again, so repeated checks do not
            // block it on its own presence.
            if (car.OnCrossroad && carsOnCrossroad[side][line].Contains(car))
            {
                return true;
            }

            // Side offsets modulo 4: opposite +2, the value named rightSide +3, leftSide +1. For
            // example, side 3 gives opposite 1, rightSide 2 and leftSide 0.
            CrossroadSide oppositeSide = (CrossroadSide)(((int)side + 2) % 4);
            CrossroadSide rightSide = (CrossroadSide)(((int)side + 3) % 4);
            CrossroadSide leftSide = (CrossroadSide)(((int)side + 1) % 4);

            // A conflict at the exit refuses the car before any turn rule is evaluated.
            if (!CheckIfOutgoingGroupIsFree(car, line, side, register))
            {
                return false;
            }
            // The helpers declare their last two parameters as (leftSide, rightSide), so inside
            // them rightSide holds the side at offset +1 and leftSide holds the side at offset +3.
            switch (car.CarTurnDirection)
            {
                case Direction.Left:
                    return WhileTurningLeft(car, line, side, oppositeSide, rightSide, leftSide);
                case Direction.Right:
                    return WhileTurningRight(car, line, side, oppositeSide, rightSide, leftSide);

                case Direction.Straight:
                    return WhileTurningStraight(car, line, side, oppositeSide, rightSide, leftSide);
                default:
                    // An unrecognised direction is logged and the car is allowed through.
                    Debug.LogError("Unknown dirrection", car);
                    return true;
            }
        }

        private bool CheckIfOutgoingGroupIsFree(TrafficCarBehaviour car, int line, CrossroadSide side, bool register)
        {
            TrafficLineGroup outTrafficLineGroup = null;
            // When registering (from IsCrossroadFree), the car's next route group is compared;
            // when releasing from the queue (from NotifySingleSideLine), its current group is
            // compared. Either is checked against the current group of every car on the crossroad.
            if (register)
            {
                outTrafficLineGroup = ((RouteWrapperTraffic_v2)car.RouteWrapper).GetNextGroup();
            }
            else
            {
                outTrafficLineGroup = ((RouteWrapperTraffic_v2)car.RouteWrapper).GetCurrentGroup();
            }
            
            for (int i = 0; i < 4; ++i)
            {
                var sideCarsOnCrossroad = carsOnCrossroad[(CrossroadSide)i];

                int count = 0;

                for (int j = 0; j < sideCarsOnCrossroad.Count; ++j)
                {
                    // The car's own lane is left out of the scan, so cars following in the same
                    // lane never block each other here.
                    if (i == (int)side && line == j)
                    {
                        count++;
                        if (count >= 2)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        var lineCarsOnCrossroad = sideCarsOnCrossroad[j];
                        for (int q = 0; q < lineCarsOnCrossroad.Count; ++q)
                        {
                            TrafficLineGroup tlg = ((RouteWrapperTraffic_v2)lineCarsOnCrossroad[q].RouteWrapper).GetCurrentGroup();
                            // A null target never matches, so a car without a known exit group
                            // passes this check. Returning false leaves waitingFor unchanged.
                            if (tlg != null && tlg == outTrafficLineGroup)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            car.waitingFor = null;
            return true;
        }

        private bool WhileTurningStraight(TrafficCarBehaviour car, int line, CrossroadSide side, CrossroadSide anotherSide, CrossroadSide leftSide, CrossroadSide rightSide)
        {
            // Here rightSide is the side at offset +1. Any car crossing from there blocks, and
            // waitingFor is set to the first car of its first non-empty lane.
            for (int i = 0; i < carsOnCrossroad[rightSide].Count; ++i)
            {
                if (carsOnCrossroad[rightSide][i].Count > 0)
                {
                    car.waitingFor = carsOnCrossroad[rightSide][i][0];
                    return false;
                }
            }


            if (allwaysGreen)
            {
                // On all-way-green crossings the head of each queue on that side is also
                // considered: a head car that is not going straight blocks.
                for (int i = 0; i < carQueue[rightSide].Count; ++i)
                {
                    if (carQueue[rightSide][i].Count > 0 && carQueue[rightSide][i][0].CarTurnDirection != Direction.Straight)
                    {
                        car.waitingFor = carQueue[rightSide][i][0];
                        return false;
                    }
                }
            }


            //                      Oris: L?  R?  S?   NoInfo
            //--------------------Straight:NO, NO, YES, NO.-----------------|
            for (int i = 0; i < carsOnCrossroad[anotherSide].Count; ++i)
            {
                // From the opposite side only straight-going cars on the crossroad block; turning
                // cars there do not.
                for (int j = 0; j < carsOnCrossroad[anotherSide][i].Count; ++j)
                {
                    //--------------------Straight:NO, NO, YES, NO.-----------------|
                    if (carsOnCrossroad[anotherSide][i][j].CarTurnDirection == Direction.Straight)
                    {
                        car.waitingFor = carsOnCrossroad[anotherSide][i][j];
                        return false;
                    }
                }
            }

            //                      Oris: L?  R?  S?   NoInfo
            //--------------------Straight:NO, NO, YES, NO.-----------------|
            for (int i = 0; i < carsOnCrossroad[leftSide].Count; ++i)
            {
                // From the side at offset +3, likewise, only straight-going cars on the crossroad
                // block.
                for (int j = 0; j < carsOnCrossroad[leftSide][i].Count; ++j)
                {
                    //--------------------Straight:NO, NO, YES, NO.-----------------|
                    if (carsOnCrossroad[leftSide][i][j].CarTurnDirection == Direction.Straight || carsOnCrossroad[leftSide][i][j].CarTurnDirection == Direction.Straight)
                    {
                        car.waitingFor = carsOnCrossroad[leftSide][i][j];
                        return false;
                    }
                }
            }

            // No conflict was found, so waitingFor is cleared and the car may go.
            car.waitingFor = null;
            return true;
        }

        private bool WhileTurningRight(TrafficCarBehaviour car, int line, CrossroadSide side, CrossroadSide anotherSide, CrossroadSide leftSide, CrossroadSide rightSide)
        {
            // The groupType of this car's lane, used below as an index bound on lane lists of its
            // own side and of the opposite side.
            int groupType = IncommingGroups(side)[line].groupType;

            // As for straight cars, any car crossing from the side at offset +1 blocks.
            for (int i = 0; i < carsOnCrossroad[rightSide].Count; ++i)
            {
                if (carsOnCrossroad[rightSide][i].Count > 0)
                {
                    car.waitingFor = carsOnCrossroad[rightSide][i][0];
                    return false;
                }
            }

            // Lanes on the same side with an index below groupType are checked: a straight-going
            // car already crossing there blocks. For example, groupType 2 checks lanes 0 and 1.
            for (int j = 0; j < groupType; ++j)
            {
                for (int i = 0; i < carsOnCrossroad[side][j].Count; ++i)
                {

                    //                      Oris: L?  R?  S?   NoInfo
                    //--------------------Straight:NO, NO, YES, NO.-----------------|
                    if (carsOnCrossroad[side][j][i].CarTurnDirection == Direction.Straight)
                    {
                        car.waitingFor = carsOnCrossroad[side][j][i];
                        return false;
                    }
                }
            }


            //                              Oris: L?  R?  S?   NoInfo
            //--------------------Straight to i <= groupType: NO, NO, YES, NO.-----------------|
            for (int i = 0; i <= groupType && i < carsOnCrossroad[anotherSide].Count; ++i)
            {
                // On the opposite side only lanes 0 to groupType, also capped by the lane count,
                // are checked for straight-going cars. For example, groupType 1 with three lanes
                // checks lanes 0 and 1.
                for (int j = 0; j < carsOnCrossroad[anotherSide][i].Count; ++j)
                {
                    //                      Oris: L?  R?  S?   NoInfo
                    //--------------------Straight:NO, NO, YES, NO.-----------------|
                    if (carsOnCrossroad[anotherSide][i][j].CarTurnDirection == Direction.Straight)
                    {
                        car.waitingFor = carsOnCrossroad[anotherSide][i][j];
                        return false;
                    }
                }
            }


            //Oris: L?  R?  S?   NoInfo
            //-------------Straight to i <= group.type: NO, NO, YES, NO.-----------------|
            for (int i = 0; i < carsOnCrossroad[leftSide].Count && i <= line; ++i)
            {
                // On the side at offset +3, the bound is the car's line index rather than
                // groupType: lanes 0 to line, capped by the lane count.
                for (int j = 0; j < carsOnCrossroad[leftSide][i].Count; ++j)
                {
                    //Oris: L?  R?  S?   NoInfo
                    //-------------Straight to i <= group.type: NO, NO, YES, NO.-----------------|
                    if (carsOnCrossroad[leftSide][i][j].CarTurnDirection == Direction.Straight)
                    {
                        car.waitingFor = carsOnCrossroad[leftSide][i][j];
                        return false;
                    }
                }
            }

            car.waitingFor = null;
            return true;
        }

        private bool WhileTurningLeft(TrafficCarBehaviour car, int line, CrossroadSide side, CrossroadSide anotherSide, CrossroadSide leftSide, CrossroadSide rightSide)
        {

            // The first two checks match those for straight cars: cars crossing from offset +1,
            // and on all-way-green crossings the non-straight queue heads there.
            for (int i = 0; i < carsOnCrossroad[rightSide].Count; ++i)
            {
                if (carsOnCrossroad[rightSide][i].Count > 0)
                {
                    car.waitingFor = carsOnCrossroad[rightSide][i][0];
                    return false;
                }
            }

            //For All ways green intersections! See What is happening on the other sides
            //----------------------------------------------------------------|
            if (allwaysGreen)
            {
                for (int i = 0; i < carQueue[rightSide].Count; ++i)
                {
                    if (carQueue[rightSide][i].Count > 0 && carQueue[rightSide][i][0].CarTurnDirection != Direction.Straight)
                    {
                        car.waitingFor = carQueue[rightSide][i][0];
                        return false;
                    }
                }
            }

            //                      Oris: L?  R?  S?   NoInfo
            //------Straight:NO  Left:YES Right:sameLine Noinfo.-----------------|
            for (int i = 0; i < carsOnCrossroad[anotherSide].Count; ++i)
            {
                for (int j = 0; j < carsOnCrossroad[anotherSide][i].Count; ++j)
                {
                    //                      Oris: L?  R?  S?   NoInfo
                    //------Straight:NO  Left:YES Right:sameLine Noinfo.-----------------|
                    if (carsOnCrossroad[anotherSide][i][j].CarTurnDirection == Direction.Straight || carsOnCrossroad[anotherSide][i][j].CarTurnDirection == Direction.Right && i >= line)
                    {
                        car.waitingFor = carsOnCrossroad[anotherSide][i][j];
                        return false;
                    }
                }
            }

            //                      Oris: L?  R?  S?   NoInfo
            //------Straight:NO  Left:YES Right:YES Noinfo.-----------------|
            for (int i = 0; i < carQueue[anotherSide].Count; ++i)
            {
                // Every queued car on the opposite side, not only the queue head, blocks if it
                // goes straight or turns right. This holds whatever the light states are, so a
                // left turn also waits on oncoming cars that are still queued.
                for (int j = 0; j < carQueue[anotherSide][i].Count; ++j)
                {
                    //                      Oris: L?  R?  S?   NoInfo
                    //------Straight:NO  Left:YES Right:YES Noinfo.-----------------|
                    if (carQueue[anotherSide][i][j].CarTurnDirection == Direction.Straight || carQueue[anotherSide][i][j].CarTurnDirection == Direction.Right)
                    {
                        car.waitingFor = carQueue[anotherSide][i][j];
                        return false;
                    }
                }
            }


            //                 Oris: L?  R?  S?   NoInfo
            //---------------Straight:NO, NO, YES, NO.-----------------|
            for (int i = 0; i < carsOnCrossroad[leftSide].Count; ++i)
            {
                // Straight-going cars crossing from the side at offset +3 block.
                for (int j = 0; j < carsOnCrossroad[leftSide][i].Count; ++j)
                {
                    //               Oris: L?  R?  S?
                    //-------------Straight:NO, NO, YES.-----------------|
                    if (carsOnCrossroad[leftSide][i][j].CarTurnDirection == Direction.Straight)
                    {
                        car.waitingFor = carsOnCrossroad[leftSide][i][j];
                        return false;
                    }
                }
            }

            // Every check passed, so waitingFor is cleared and the left turn may go.
            car.waitingFor = null;
            return true;
        }
        #endregion

        #endregion
    }
}

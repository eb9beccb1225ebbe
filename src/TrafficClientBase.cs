using UnityEngine;

namespace ParkingGame.Traffic_v2 {
    /// <summary>
    /// Shared state for traffic cars: turn direction, braking and crossroad waiting flags.
    /// </summary>
    public class TrafficClientBase : MonoBehaviour {
        // Current direction.
        public Direction dir;

        // Collision detection sphere position offset form the vehicle's center.
        public float frontStopOffset = 7f;

        // 'True' if car is wating on the crossrad.
        public bool WaitingOnCrossroad {
            get;
            set;
        }

        // 'True' if car is on crossroad. 'False' otherwise.
        public bool OnCrossroad {
            get;
            set;
        }

        // Cached component.
        public Transform CarTransform {
            get;
            protected set;
        }

        // Cached current position.
        public Vector3 CarPosition {
            get;
            set;
        }

        // Current direction which is used on crossroads.
        public Direction CarTurnDirection {
            get {
                return dir;
            }
            set {
                // Writes the public dir field, so the property and the inspector value always
                // agree.
                dir = value;
            }
        }

        // 'True' if either AI car should slow down.
        public bool Braking {
            get;
            set;
        }

        protected virtual void Awake() {
            CarTransform = GetComponent<Transform>();
            // Caches the spawn position once; later updates come from whatever assigns
            // CarPosition.
            CarPosition = CarTransform.position;
        }
    }
}

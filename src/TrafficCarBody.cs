using UnityEngine;

using ParkingGame.Gameplay;

namespace ParkingGame.Traffic_v2 {
    /// <summary>
    /// Tracks whether the vehicle object is visible and despawns crashed vehicles that stay out of view.
    /// </summary>
    public class TrafficCarBody : MonoBehaviour {
        // Reference to this vehicle behaviour.
        private TrafficCarBehaviour _car;

        // Is vehicle visible or not.
        public bool visible;

        // Enables/disables despawning after crash.
        public bool despawnAfterCrash = true;

        // How much time traffic car stay invisible before despawning.
        public float invisibleTime = 3f;

        // Do we need to save game timer.
        private bool _saveTime = true;

        // Time when car disappeared from a view.
        private float _invisibleStartTime = 1000f;

        private void Awake() {
            // Searches parents too, so this body may sit on a child object of the car.
            _car = GetComponentInParent<TrafficCarBehaviour>();
        }

        // Called when car become visible.
        private void OnBecameVisible() {
            visible = true;
            // Coming back into view re-arms saving, so the delay restarts on the next
            // disappearance.
            _saveTime = true;
        }

        // Called when car become invisible.
        private void OnBecameInvisible() {
            visible = false;

            // If car has crashed and despawnAfterCrash = true then we need to save game time.
            if (_car.Crashed && despawnAfterCrash && _saveTime) {
                // Clearing the flag arms the despawn check in Update and stops later invisible
                // events from moving the start time.
                _saveTime = false;
                // Records the moment the car left view, so the despawn delay counts from here and
                // not from the crash.
                _invisibleStartTime = GameManager.Instance.ElapsedTime;
            }
        }

        // Called every frame.
        private void Update() {
            // A car that crashes while already out of view gets no new invisible event, so its
            // time is saved here.
            if (!visible) {
                OnBecameInvisible();
            }

            // If despawning is enabled then check how long car has been crashed.
            if (_car.Crashed && despawnAfterCrash && GameManager.Instance.ElapsedTime >= _invisibleStartTime + invisibleTime && _saveTime == false) {
                // Runs only after a crashed car has left view and its timer was saved; 3 seconds
                // out of view with the default invisibleTime.
                TrafficManager.Instance.DisableVehicle(_car, true);
            }
        }
    }
}

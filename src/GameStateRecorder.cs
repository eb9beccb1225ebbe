using System;
using UnityEngine;

namespace ParkingGame.Gameplay
{
	/// <summary>
	/// Holds whether the game is recording or rewinding, and tells listeners when that changes.
	/// </summary>
	public class GameStateRecorder : MonoBehaviour
	{
		public enum RecorderState
		{
			Recording,
			Rewinding
		}

		private static GameStateRecorder _instance;

		public event Action<RecorderState> StateChanged;

		private RecorderState _state = RecorderState.Recording;

		public static GameStateRecorder Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<GameStateRecorder>();
				}

				return _instance;
			}
		}

		public RecorderState State
		{
			get => _state;

			set
			{
				if (_state == value)
				{
					return;
				}

				_state = value;
				StateChanged?.Invoke(value);
			}
		}
	}
}

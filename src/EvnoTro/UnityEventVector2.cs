/*
 * Serializable UnityEvent with a Vector2 argument, so the Inspector can bind listeners to it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvnoTro
{
	[System.Serializable]
	public class UnityEventVector2 : UnityEngine.Events.UnityEvent<Vector2> { }
}

/*
 * Serializable UnityEvent with an int array argument, so the Inspector can bind listeners to it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvnoTro
{
	[System.Serializable]
	public class UnityEventIntArray : UnityEngine.Events.UnityEvent<int[]> { }
}

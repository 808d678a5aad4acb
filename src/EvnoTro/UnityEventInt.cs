/*
 * Serializable UnityEvent with an int argument, so the Inspector can bind listeners to it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvnoTro
{
	[System.Serializable]
	public class UnityEventInt : UnityEngine.Events.UnityEvent<int> { }
}

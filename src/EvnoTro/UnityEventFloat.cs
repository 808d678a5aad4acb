/*
 * Serializable UnityEvent with a float argument, so the Inspector can bind listeners to it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvnoTro
{
	[System.Serializable]
	public class UnityEventFloat : UnityEngine.Events.UnityEvent<float> {}
}

/*
 * Serializable UnityEvent with a float array argument, so the Inspector can bind listeners to it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EvnoTro
{
	[System.Serializable]
	public class UnityEventFloatArray : UnityEngine.Events.UnityEvent<float[]>
	{ }
}

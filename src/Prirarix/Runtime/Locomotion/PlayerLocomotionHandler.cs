/*
 * Declares an empty MonoBehaviour with no fields, methods or behaviour.
 */
using UnityEngine;

namespace Prirarix.Runtime.Locomotion
{
    public class PlayerLocomotionHandler : MonoBehaviour
    {

    }
}

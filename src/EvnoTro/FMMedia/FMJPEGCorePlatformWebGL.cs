/*
 * Declares an empty public class that holds no members or code.
 */
using Unity.Collections;
using System.Collections.Concurrent;
using UnityEngine;

namespace EvnoTro.FMMedia
{
    public class FMJPEGCorePlatformWebGL
    {

    }
}

using System.Collections.Concurrent;
using UnityEngine;



namespace EvnoTro.FMMedia
{
    /// <summary>
    /// Class FMOPUSCorePlatformWebGL.
    /// </summary>
    public class FMOPUSCorePlatformWebGL
    {
    }
}

/*
 * An empty load-time hook. Plugin.Awake finds it by its attribute and invokes it, and it does
 * nothing.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace __GEN
{ 
    internal class NetworkVariableSerializationHelper
    {
        [RuntimeInitializeOnLoadMethod]
        internal static void InitializeSerialization()
        {
        }
    }
}

/*
 * Declares an empty attribute that applies only to modules and carries no data.
 */
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;

namespace StandaloneDefibrillator.NetcodePatcher
{
    [AttributeUsage(AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : Attribute
    {

    }
}

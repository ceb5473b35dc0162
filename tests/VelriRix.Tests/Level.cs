// Test helper: builds boxes in the engine stand-in's world and clears it between tests.
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelriRix.Tests
{
    internal static class Level
    {
        internal static GameObject Box(string name, Vector3 centre, Vector3 size)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name; box.transform.position = centre; box.transform.localScale = size;
            return box;
        }

        /// <summary>An empty world with a 20 m floor whose top is at y = 0.</summary>
        internal static void Clear()
        {
            foreach (var g in World.Objects.ToList()) Object.Destroy(g);
            Box("Floor", new Vector3(0, -.5f, 0), new Vector3(20, 1, 20));
        }
    }
}

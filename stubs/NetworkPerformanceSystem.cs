/*
 * Stand-in for the optional mod NetworkPerformanceSystem: only the ownership check that this
 * plug-in patches, found by name. The mod leaves the owner of a directly controlled object alone.
 */
using System.Runtime.CompilerServices;

namespace NetworkPerformanceSystem.Runtime
{
    public static class OwnershipPolicy
    {
        // A player's own character is the object that its player controls directly.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDirectlyControlled(ZDO zdo)
        {
            var prefab = ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
            return prefab != null && prefab.GetComponent<Player>() != null;
        }
    }
}

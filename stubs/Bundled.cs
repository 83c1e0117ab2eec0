// Stand-in for the parts of 7 Days to Die's platform and audio layers, and of the two Unity assets that the game
// bundles (Plawius.NonConvexCollider, Assets.DuckType.Jiggle), that the mod uses. Not the real code.
using System.Collections.Generic;
using UnityEngine;

namespace Platform
{
    public abstract class PlatformUserIdentifierAbs
    {
        public abstract string CombinedString { get; }
        public override bool Equals(object obj) => obj is PlatformUserIdentifierAbs other && other.CombinedString == CombinedString;
        public override int GetHashCode() => CombinedString.GetHashCode();
    }

    public class UserIdentifierLocal : PlatformUserIdentifierAbs
    {
        readonly string playerName;
        public UserIdentifierLocal(string _playerName) => playerName = _playerName;
        public override string CombinedString => "Local_" + playerName;
    }

    public static class PlatformManager
    {
        public static PlatformUserIdentifierAbs InternalLocalUserIdentifier;
    }
}

namespace Audio
{
    // records the sounds played, in order
    public static class Manager
    {
        public static readonly List<string> Played = new List<string>();
        public static void PlayInsidePlayerHead(string _soundGroupName) => Played.Add(_soundGroupName);
    }
}

namespace Plawius.NonConvexCollider
{
    public class NonConvexColliderAsset : ScriptableObject { }

    // The real component builds convex colliders from the asset's hulls; a placeholder asset has none.
    public class NonConvexColliderComponent : MonoBehaviour
    {
        public NonConvexColliderAsset asset;
        public void SetPhysicsCollider(NonConvexColliderAsset _asset) => asset = _asset;
    }
}

namespace Assets.DuckType.Jiggle
{
    // The real behaviour sways the bone; this one holds its settings.
    public class Jiggle : MonoBehaviour
    {
        public float Gravity, AngleLimit;
        public Vector3 CenterOfMass;
        public bool UseAngleLimit;
    }
}

// Stand-in for the game's global ChildLocator (not the real game): named transforms of a model.
using UnityEngine;

// Names for transforms of a model (muzzles, points), looked up by skills and effects.
public class ChildLocator : MonoBehaviour
{
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    public NameTransformPair[] transformPairs = new NameTransformPair[0];

    public int FindChildIndex(string childName)
    {
        if (transformPairs == null) return -1;
        for (var i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
        return -1;
    }

    public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));

    public Transform FindChild(int childIndex) =>
        transformPairs != null && childIndex >= 0 && childIndex < transformPairs.Length && transformPairs[childIndex].transform
            ? transformPairs[childIndex].transform : null;
}

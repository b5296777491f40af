// Stand-in for RoR2.Hologram and the namespaces the plug-in only imports (not the real game): RoR2.UI, RoR2.CameraModes, HG.
using UnityEngine;

namespace RoR2.Hologram
{
    // Shows the price hologram of a purchasable (nothing is drawn here).
    public class HologramProjector : MonoBehaviour { }
}

namespace RoR2.UI
{
    // Placeholder: the plug-in imports the namespace and uses nothing from it.
    public class HUD : MonoBehaviour { }
}

namespace RoR2.CameraModes
{
    // Placeholder: the plug-in imports the namespace and uses nothing from it.
    public abstract class CameraModeBase { }
}

namespace HG
{
    // Placeholder: the plug-in imports the namespace and uses nothing from it.
    public static class ArrayUtils { }
}

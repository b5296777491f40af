// Stand-in placeholder for UnityEngine.UI (not the real engine): the plug-in imports the namespace but uses nothing from it.
namespace UnityEngine.UI;

public class Image : MonoBehaviour
{
    public Color color = Color.white;
}

// Stand-in for UnityEngine's LayerMask and the project's layer names (stand-in-only LayerNames).
namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers; a project names the others in its settings (here: LayerNames.Set).
        internal static readonly string[] s_Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
        };

        int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] : "";

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return System.Array.IndexOf(s_Names, layerName);
        }
    }

    // Stand-in only (not a Unity name): lets the game stand-in name its project layers, which Unity
    // keeps in the project's tag manager settings.
    public static class LayerNames
    {
        public static void Set(int layer, string name) => LayerMask.s_Names[layer] = name ?? "";
    }
}

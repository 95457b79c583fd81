// Stand-in for Harmony 1.2's HarmonyInstance, which no registry serves: hands patching on to
// Lib.Harmony 2's Harmony class.
using System.Reflection;

namespace Harmony12
{
    public class HarmonyInstance
    {
        private readonly HarmonyLib.Harmony m_Harmony;

        private HarmonyInstance(string id)
        {
            m_Harmony = new HarmonyLib.Harmony(id);
        }

        public static HarmonyInstance Create(string id) => new HarmonyInstance(id);

        public void PatchAll(Assembly assembly) => m_Harmony.PatchAll(assembly);
    }
}

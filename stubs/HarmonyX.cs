// Stand-in for the two HarmonyX calls that the plugin makes and Lib.Harmony lacks; each hands on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib;

public static class HarmonyXCalls {
	extension(Harmony) {
		public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId) {
			var harmony = new Harmony(harmonyInstanceId);
			harmony.PatchAll(assembly);
			return harmony;
		}
	}

	extension(Harmony harmony) {
		public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
	}
}

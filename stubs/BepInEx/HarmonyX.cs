// Stand-in for HarmonyX, BepInEx's fork of Harmony: its Harmony.PatchAll(Type), over Lib.Harmony.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Patches a class with its own [HarmonyPatch] target through Lib.Harmony's class
        /// processor; otherwise each method of it that names its own target is patched as the
        /// prefix, postfix or transpiler its attribute says. A target that can't be resolved throws.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (HarmonyMethodExtensions.GetFromType(type).Count > 0)
            {
                harmony.CreateClassProcessor(type).Patch();
                return;
            }
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                var info = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(method));
                if (info.declaringType == null) continue;
                MethodBase target =
                    info.methodType == MethodType.Getter ? AccessTools.PropertyGetter(info.declaringType, info.methodName) :
                    info.methodType == MethodType.Setter ? AccessTools.PropertySetter(info.declaringType, info.methodName) :
                    AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                if (target == null) throw new ArgumentException("No target method for " + method.FullDescription());
                var patch = new HarmonyMethod(method);
                if (method.IsDefined(typeof(HarmonyPrefix))) harmony.Patch(target, prefix: patch);
                else if (method.IsDefined(typeof(HarmonyPostfix))) harmony.Patch(target, postfix: patch);
                else if (method.IsDefined(typeof(HarmonyTranspiler))) harmony.Patch(target, transpiler: patch);
            }
        }
    }
}

/*
 * Rewrites, at patch time, every getBtn(int) call in UiGameMenu and its nested types into a call
 * to GameMenuCategories.ButtonAt. TargetMethods walks the declared methods recursively through
 * MethodsOf and keeps only those whose IL mentions the index overload. The transpiler then swaps
 * each such call in place. Because ButtonAt is static and takes the designer first, the designer
 * and index already on the stack serve it unchanged.
 */
namespace CradleLoader.EscMenu.Patch;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using nel.gm;
using XX;

/// <summary>
/// Redirects the menu's index lookups of designer buttons to
/// <see cref="GameMenuCategories.ButtonAt"/>, so the buttons of custom categories, past the
/// vanilla indices of <see cref="CATEG"/>, are found by name.
/// </summary>
[HarmonyPatch]
internal static class Patch_UiGameMenu_CategoryButtonByValue
{
    /// <summary>The lookup of a designer button by index.</summary>
    private static readonly MethodInfo GetBtnByIndex = AccessTools.Method(typeof(Designer), nameof(Designer.getBtn), new System.Type[] { typeof(int) });
    private static readonly MethodInfo ButtonAt = AccessTools.Method(typeof(GameMenuCategories), nameof(GameMenuCategories.ButtonAt));

    /// <summary>
    /// Every method of <see cref="UiGameMenu"/> and its nested types that calls <see cref="GetBtnByIndex"/>.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodBase method in MethodsOf(typeof(UiGameMenu)))
        {
            // Operands are compared to the index overload itself, so getBtn calls with a name
            // argument do not select a method.
            if (PatchProcessor.ReadMethodBody(method).Any((KeyValuePair<OpCode, object> pair) => Equals(pair.Value, GetBtnByIndex)))
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// The non-generic methods with a body declared on the type and on its nested types.
    /// </summary>
    private static IEnumerable<MethodBase> MethodsOf(Type type)
    {
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
        {
            // Abstract, open generic and bodiless methods are skipped, as they have no IL to read
            // or patch.
            if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
            {
                continue;
            }
            yield return method;
        }
        foreach (Type nested in type.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
        {
            // An open generic nested type is skipped together with all its methods and its own
            // nested types.
            if (nested.ContainsGenericParameters)
            {
                continue;
            }
            foreach (MethodBase method in MethodsOf(nested))
            {
                yield return method;
            }
        }
    }

    /// <summary>
    /// Replaces each call of <c>getBtn(int)</c> with <see cref="GameMenuCategories.ButtonAt(XX.Designer, int)"/>.
    /// </summary>
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction inst in instructions)
        {
            if ((inst.opcode == OpCodes.Callvirt || inst.opcode == OpCodes.Call) && Equals(inst.operand, GetBtnByIndex))
            {
                // Callvirt becomes Call because ButtonAt is static; a virtual call cannot target a
                // static method.
                inst.opcode = OpCodes.Call;
                inst.operand = ButtonAt;
            }
            yield return inst;
        }
    }
}

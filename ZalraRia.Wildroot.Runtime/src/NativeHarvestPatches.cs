/*
 * Two Harmony patches change item pickup behaviour. For ItemDrop.AutoStackItems, a prefix skips
 * the method while NativeHarvestService holds a lease on the item. A transpiler swaps the
 * network-owner check for NativeHarvestService.AutoStackCandidateOwned. For Pickable.RPC_Pick, a
 * transpiler swaps the local player's ZDOID for NativeHarvestService.EffectActor. Each transpiler
 * throws unless it finds exactly one match, so patching fails when the expected IL pattern is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ZalraRia.Wildroot.Runtime
{
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    internal static class NativeHarvestAutoStackPatch
    {
        private static bool Prefix(ItemDrop __instance)
        {
            return !NativeHarvestService.CollectionLeased(__instance);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var zdo = AccessTools.Field(typeof(ItemDrop), "m_nview");
            var owner = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
            var matches = 0;
            for (var i = 0; i < code.Count; i++)
            {
                // IL shape: Ldfld <ItemDrop>::m_nview; Callvirt <ZNetView>::IsOwner.
                // The owner check is replaced by our own candidate ownership decision.
                if (code[i].opcode == OpCodes.Ldfld
                    && Equals(code[i].operand, zdo)
                    && i + 1 < code.Count
                    && code[i + 1].opcode == OpCodes.Callvirt
                    && Equals(code[i + 1].operand, owner))
                {
                    matches++;
                    // The call takes the ItemDrop that ldfld would have consumed and leaves a
                    // bool, so the stack matches the replaced pair. Copying the instruction keeps
                    // its labels and exception blocks.
                    yield return new CodeInstruction(code[i]) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(NativeHarvestService), nameof(NativeHarvestService.AutoStackCandidateOwned)) };
                    // A Nop stands in for IsOwner so the instruction count and any labels on it
                    // stay intact.
                    yield return new CodeInstruction(code[i + 1]) { opcode = OpCodes.Nop, operand = null };
                    i++;
                    continue;
                }

                yield return code[i];
            }

            // Zero or several matches mean the IL no longer has the expected shape, and the patch
            // refuses to apply.
            if (matches != 1)
                throw new InvalidOperationException("Native auto-stack candidate ownership signature changed.");
        }
    }

    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    internal static class NativeHarvestEffectPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var localPlayer = AccessTools.Field(typeof(Player), nameof(Player.m_localPlayer));
            var matches = 0;
            for (var i = 0; i < code.Count; i++)
            {
                // IL shape: Ldsfld Player::m_localPlayer directly followed by a call to GetZDOID.
                // The local player is replaced by the effect actor; exactly one match is required.
                if (code[i].opcode == OpCodes.Ldsfld && Equals(code[i].operand, localPlayer)
                    && i + 1 < code.Count
                    && code[i + 1].operand is MethodInfo equality
                    && equality.Name == nameof(Player.GetZDOID))
                {
                    matches++;
                    // EffectActor takes no arguments, and its return value takes the place of the
                    // local player's ZDOID on the stack.
                    yield return new CodeInstruction(code[i]) { opcode = OpCodes.Call, operand = AccessTools.Method(typeof(NativeHarvestService), nameof(NativeHarvestService.EffectActor)) };
                    // Any instruction whose operand is a method named GetZDOID matches, whatever
                    // its opcode, and it is replaced by a Nop.
                    yield return new CodeInstruction(code[i + 1]) { opcode = OpCodes.Nop, operand = null };
                    i++;
                    continue;
                }

                yield return code[i];
            }

            if (matches != 1)
                throw new InvalidOperationException("Native harvest effect actor signature changed.");
        }
    }
}

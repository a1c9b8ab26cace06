/*
 * Hooks the game's Language lookups and the UGUI Text and TextMeshPro text setters with Harmony so
 * on-screen strings pass through Lookup, which caches Translation.Translate results and notes
 * misses. Language postfixes rewrite the returned localized string; set_text and SetText prefixes
 * rewrite the incoming value before the component stores it and then call FontSupport so Chinese
 * glyphs render. OnEnable postfixes catch text placed on a component without going through a
 * setter. Plugin.Enabled is checked on every call, so turning it off stops new rewriting, while
 * already rewritten text stays until set again. Errors in each hook group are logged once and
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace GokuVegetaZhCN.Patches
{
    internal static class Patches
    {
        /// <summary>
        /// When the cache reaches this size it is emptied wholesale rather than evicting single
        /// entries.
        /// </summary>
        private const int CacheLimit = 20000;

        // 以原文为键的翻译结果缓存。
        private static readonly Dictionary<string, string> Cache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// One flag per hook group, shared between that group's setter and OnEnable hooks, so only
        /// the first error of the group is logged.
        /// </summary>
        private static bool _langErrorLogged;
        private static bool _textErrorLogged;
        private static bool _tmpErrorLogged;

        /// <summary>
        /// Each hook is installed on its own; a missing target only logs a warning and the other
        /// hooks still apply.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // --- 语言层：所有已本地化字符串都会经过这里 ---
            PatchPostfix(harmony, typeof(Language), "GetLocalizedStringByToken", new[] { typeof(string) },
                nameof(LanguagePostfix), "RoR2.Language.GetLocalizedStringByToken");

            // 部分界面直接通过 Language.GetString 读取，额外挂钩。
            PatchPostfix(harmony, typeof(Language), "GetString", new[] { typeof(string) },
                nameof(LanguagePostfix), "RoR2.Language.GetString");

            // 文本层兜底：未经过本地化表的 UGUI / TMP 文本也会通过 set_text 写入。
            PatchPrefix(harmony, typeof(Text), "set_text", new[] { typeof(string) },
                nameof(TextPrefix), "UnityEngine.UI.Text.set_text");

            // 组件启用时补刷一次：预先写进组件的文本不会经过 set_text。
            PatchPostfix(harmony, typeof(Text), "OnEnable", Type.EmptyTypes,
                nameof(TextOnEnablePostfix), "UnityEngine.UI.Text.OnEnable");

            // Hooks the base TMP_Text property, which covers subclasses that inherit its setter.
            PatchPrefix(harmony, typeof(TMP_Text), "set_text", new[] { typeof(string) },
                nameof(TmpPrefix), "TMPro.TMP_Text.set_text");

            // 另外直接挂钩基类 TMP_Text.SetText(string, bool)，
            // 让不经过 set_text 的 TMP 文本写入也会经过翻译。
            PatchPrefix(harmony, typeof(TMP_Text), "SetText", new[] { typeof(string), typeof(bool) },
                nameof(TmpSetTextPrefix), "TMPro.TMP_Text.SetText(string,bool)");

            // TMP 组件启用时再过一遍，补上未经 set_text 的静态文本。
            // 类型按字符串名查找，找不到时跳过。
            foreach (string name in new[] { "TMPro.TextMeshProUGUI", "TMPro.TextMeshPro" })
            {
                // TypeByName returns null when the type is not loaded, and that hook is then
                // skipped.
                Type target = AccessTools.TypeByName(name);
                if (target == null) continue;
                PatchPostfix(harmony, target, "OnEnable", Type.EmptyTypes,
                    nameof(TmpOnEnablePostfix), name + ".OnEnable");
            }

            Type tmpGui = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
            if (tmpGui != null)
            {
                // 只有在该类自身声明了 set_text 时才直接挂钩，
                // 避免对继承成员重复 patch。
                MethodInfo own = AccessTools.Method(tmpGui, "set_text", new[] { typeof(string) });
                // AccessTools.Method can return an inherited method; the DeclaringType test keeps
                // this from targeting the base TMP_Text.set_text that is already patched above.
                if (own != null && own.DeclaringType == tmpGui)
                {
                    PatchPrefix(harmony, tmpGui, "set_text", new[] { typeof(string) },
                        nameof(TmpPrefix), "TMPro.TextMeshProUGUI.set_text");
                }
            }
        }

        private static void PatchPostfix(Harmony harmony, Type type, string methodName, Type[] args,
            string postfixName, string displayName)
        {
            try
            {
                // The target is found by exact parameter types; Harmony then binds the patch's
                // parameters by name, so __result, __instance, value and sourceText must match the
                // target's signature.
                MethodInfo original = AccessTools.Method(type, methodName, args);
                if (original == null)
                {
                    Plugin.Log?.LogWarning("[GVZhCN] 未找到目标方法: " + displayName);
                    return;
                }

                MethodInfo postfix = AccessTools.Method(typeof(Patches), postfixName);
                if (postfix == null)
                {
                    Plugin.Log?.LogWarning("[GVZhCN] 未找到补丁方法: " + postfixName);
                    return;
                }

                // A postfix runs after the original and, through ref __result, can replace its
                // return value.
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                Plugin.Log?.LogInfo("[GVZhCN] 已挂钩 " + displayName);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[GVZhCN] 挂钩失败 " + displayName + ": " + ex);
            }
        }

        private static void PatchPrefix(Harmony harmony, Type type, string methodName, Type[] args,
            string prefixName, string displayName)
        {
            try
            {
                MethodInfo original = AccessTools.Method(type, methodName, args);
                if (original == null)
                {
                    Plugin.Log?.LogWarning("[GVZhCN] 未找到目标方法: " + displayName);
                    return;
                }

                MethodInfo prefix = AccessTools.Method(typeof(Patches), prefixName);
                if (prefix == null)
                {
                    Plugin.Log?.LogWarning("[GVZhCN] 未找到补丁方法: " + prefixName);
                    return;
                }

                // Prefixes take the argument by ref, so changing it changes what the original
                // method stores.
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                Plugin.Log?.LogInfo("[GVZhCN] 已挂钩 " + displayName);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[GVZhCN] 挂钩失败 " + displayName + ": " + ex);
            }
        }

        // 在结果返回给游戏之前再翻译一次。
        private static void LanguagePostfix(ref string __result)
        {
            if (!Plugin.Enabled.Value) return;
            if (string.IsNullOrEmpty(__result)) return;
            try
            {
                // Lookup returns the cached or fresh translation, or the original string on a
                // miss.
                __result = Lookup(__result);
            }
            catch (Exception ex)
            {
                if (_langErrorLogged) return;
                _langErrorLogged = true;
                Plugin.Log?.LogWarning("[GVZhCN] Language 补丁异常: " + ex.Message);
            }
        }

        private static void TextPrefix(Text __instance, ref string value)
        {
            if (!Plugin.Enabled.Value) return;
            if (string.IsNullOrEmpty(value)) return;
            try
            {
                string translated = Lookup(value);
                if (!string.Equals(translated, value, StringComparison.Ordinal))
                {
                    // 写入目标是输入框的文本组件时不改写，避免把译文当作玩家输入。
                    InputField input = __instance != null
                        ? __instance.GetComponentInParent<InputField>()
                        : null;
                    if (input != null && ReferenceEquals(input.textComponent, __instance))
                    {
                        return;
                    }

                    value = translated;
                }
                // 确保中文字符能显示出来
                FontSupport.Ensure(__instance, value);
            }
            catch (Exception ex)
            {
                if (_textErrorLogged) return;
                _textErrorLogged = true;
                Plugin.Log?.LogWarning("[GVZhCN] UGUI 补丁异常: " + ex.Message);
            }
        }

        // 组件启用时检查一次，把未经过 set_text 而残留在组件里的英文也翻掉。
        private static void TextOnEnablePostfix(Text __instance)
        {
            if (!Plugin.Enabled.Value) return;
            if (__instance == null) return;
            try
            {
                string value = __instance.text;
                if (string.IsNullOrEmpty(value)) return;
                // Strings with no Latin letter cannot have a translation, so they are left as they
                // are.
                if (!HasAsciiLetter(value)) return;

                string translated = Lookup(value);
                if (string.Equals(translated, value, StringComparison.Ordinal)) return;

                // Assigning text re-enters TextPrefix, which looks up the translated string again
                // and applies the font; the Ensure call that follows then finds the font already
                // in place and returns.
                __instance.text = translated;
                FontSupport.Ensure(__instance, translated);
            }
            catch (Exception ex)
            {
                if (_textErrorLogged) return;
                _textErrorLogged = true;
                Plugin.Log?.LogWarning("[GVZhCN] UGUI 静态文本补丁异常: " + ex.Message);
            }
        }

        private static void TmpPrefix(TMP_Text __instance, ref string value)
        {
            if (!Plugin.Enabled.Value) return;
            if (string.IsNullOrEmpty(value)) return;
            try
            {
                string translated = Lookup(value);
                if (!string.Equals(translated, value, StringComparison.Ordinal)) value = translated;
                // As in TextPrefix, the font step runs whether or not the text changed.
                FontSupport.EnsureTmp(__instance, value);
            }
            catch (Exception ex)
            {
                if (_tmpErrorLogged) return;
                _tmpErrorLogged = true;
                Plugin.Log?.LogWarning("[GVZhCN] TMP 补丁异常: " + ex.Message);
            }
        }

        // SetText(string,bool) 的入口与 set_text 共用同一套处理。
        private static void TmpSetTextPrefix(TMP_Text __instance, ref string sourceText)
        {
            // SetText's string parameter is named sourceText, so it needs its own prefix for
            // Harmony to bind it by name; the bool argument is left alone.
            TmpPrefix(__instance, ref sourceText);
        }

        // 文本在 OnEnable 前可能是静态文本（未触发 text set）。
        private static void TmpOnEnablePostfix(TMP_Text __instance)
        {
            if (!Plugin.Enabled.Value) return;
            if (__instance == null) return;
            try
            {
                string value = __instance.text;
                if (string.IsNullOrEmpty(value)) return;
                if (!HasAsciiLetter(value)) return;

                string translated = Lookup(value);
                if (string.Equals(translated, value, StringComparison.Ordinal)) return;

                // This assignment passes through the patched TMP setter, so TmpPrefix runs on the
                // translated string before EnsureTmp is called here.
                __instance.text = translated;
                FontSupport.EnsureTmp(__instance, translated);
            }
            catch (Exception ex)
            {
                if (_tmpErrorLogged) return;
                _tmpErrorLogged = true;
                Plugin.Log?.LogWarning("[GVZhCN] TMP 静态文本补丁异常: " + ex.Message);
            }
        }

        private static string Lookup(string value)
        {
            // 翻译结果一律缓存；未命中时记入缺失清单。
            if (!HasAsciiLetter(value)) return value;

            string hit;
            // A miss is cached as the original string, so a repeated miss returns here without
            // calling Note again; Note runs only on the first miss after the cache was last
            // emptied.
            if (Cache.TryGetValue(value, out hit)) return hit;

            string translated = Translation.Translate(value);
            // Example: with 20000 entries cached, the next new string clears everything and
            // becomes the only entry.
            if (Cache.Count >= CacheLimit) Cache.Clear();
            Cache[value] = translated;
            // The translation maps to itself, so when it is set on a text component later it is
            // neither translated again nor noted as missing.
            Cache[translated] = translated;
            // The reference check is a fast path for misses, where Translate returns the same
            // instance; the ordinal check catches equal text in a new string.
            if (ReferenceEquals(translated, value) ||
                string.Equals(translated, value, StringComparison.Ordinal))
            {
                Translation.Note(value);
            }
            return translated;
        }

        /// <summary>
        /// Same Latin-letter test as in Translation, used here to skip lookups for strings that
        /// cannot match.
        /// </summary>
        private static bool HasAsciiLetter(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) return true;
            }
            return false;
        }
    }
}

/*
 * Attaches a system Chinese font at runtime to UGUI Text and TextMeshPro components whose own font
 * has no Chinese glyphs, so translated text does not render as boxes. The text hooks in Patches
 * call Ensure and EnsureTmp after a string is translated. Both paths share one lazily created
 * dynamic OS font: GetCjkFont builds it once, and GetCjkTmpFont wraps that same font in a dynamic
 * SDF asset. A UGUI component gets its font replaced outright, while a TMP font asset gets the CJK
 * asset added as a fallback, so Latin glyphs still come from the game font.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
using TMPro;

namespace GokuVegetaZhCN
{
    // 游戏字体缺少中文字形时，在运行期把系统中文字体挂到对应文本上（UGUI 直接替换，TMP 作为回退字体），
    // 避免中文显示为方框。
    internal static class FontSupport
    {
        /// <summary>
        /// Font family names handed to the OS font loader, first as one array and then one at a
        /// time if that fails; the order sets which installed font is preferred.
        /// </summary>
        private static readonly string[] Candidates =
        {
            "Microsoft YaHei", "微软雅黑", "Microsoft YaHei UI",
            "SimHei", "黑体",
            "Noto Sans CJK SC", "Source Han Sans SC", "Source Han Sans CN",
            "SimSun", "宋体", "Arial Unicode MS", "DengXian", "等线"
        };

        /// <summary>
        /// Cached creation results; the matching _tried flags make each creation attempt run once
        /// per session, so after a failure these stay null and later calls return null without
        /// retrying.
        /// </summary>
        private static Font _cjkFont;
        private static TMP_FontAsset _cjkTmpFont;
        private static bool _triedFont;
        private static bool _triedTmpFont;
        /// <summary>
        /// Each fallback path logs only its first exception, so a persistent failure does not write
        /// a warning on every text update.
        /// </summary>
        private static bool _loggedFontError;
        private static bool _loggedTmpError;

        // ---------------------------------------------------------- UGUI

        // 确保把中文字体挂到字符缺失的 UGUI Text 上。
        public static void Ensure(Text text, string value)
        {
            if (!Plugin.UseOsFontFallback.Value) return;
            if (text == null || string.IsNullOrEmpty(value)) return;
            // Strings with no ideograph in the basic CJK block keep the game font untouched.
            if (!HasCjk(value)) return;              // 本来就是英文，不动游戏字体

            try
            {
                Font current = text.font;
                // One common ideograph is used as a probe; a font that has it is assumed to cover
                // the rest of the text.
                if (current != null && current.HasCharacter('中')) return;  // 字体本身支持中文

                Font cjk = GetCjkFont();
                // cjk == current means an earlier call already swapped this component, so nothing
                // is redone.
                if (cjk == null || cjk == current) return;

                // The swap stays on the component, so later strings written to it, English
                // included, also render with the CJK font.
                text.font = cjk;
                // 预请求字形，否则动态字体第一次渲染时可能出方框
                cjk.RequestCharactersInTexture(value, text.fontSize, text.fontStyle);
            }
            catch (Exception ex)
            {
                if (_loggedFontError) return;
                _loggedFontError = true;
                Plugin.Log?.LogWarning("[GVZhCN] UGUI 字体回退失败: " + ex.Message);
            }
        }

        private static Font GetCjkFont()
        {
            // After the first attempt the cached value is returned even when it is null.
            if (_triedFont) return _cjkFont;
            _triedFont = true;
            try
            {
                // 16 is only the base size of the dynamic font; glyphs are requested later at each
                // component's own fontSize.
                _cjkFont = Font.CreateDynamicFontFromOSFont(Candidates, 16);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[GVZhCN] CreateDynamicFontFromOSFont 失败: " + ex.Message);
            }

            if (_cjkFont == null)
            {
                // 逐个候选再试一次，避免数组重载对个别环境的命名解析失败
                foreach (string name in Candidates)
                {
                    try
                    {
                        _cjkFont = Font.CreateDynamicFontFromOSFont(name, 16);
                        if (_cjkFont != null) break;
                    }
                    catch
                    {
                    }
                }
            }

            if (_cjkFont == null)
                Plugin.Log?.LogWarning("[GVZhCN] 未找到系统中文字体，中文可能显示为方框。");
            return _cjkFont;
        }

        // ----------------------------------------------------------- TMP

        // 给 TMP 字体资源追加一个含中文的回退，字体本身缺字时自动走回退。
        public static void EnsureTmp(TMP_Text text, string value)
        {
            if (!Plugin.UseOsFontFallback.Value) return;
            if (text == null || string.IsNullOrEmpty(value)) return;
            if (!HasCjk(value)) return;

            try
            {
                TMP_FontAsset current = text.font;
                if (current == null) return;
                // HasCharacter with searchFallbacks and tryAddCharacter both false looks only at
                // the asset's own table, so an asset that already has the CJK fallback still gets
                // past here and is stopped by the Contains check below.
                if (current.HasCharacter('中', false, false)) return;

                TMP_FontAsset cjk = GetCjkTmpFont();
                if (cjk == null || cjk == current) return;

                // The fallback list belongs to the shared font asset, so adding to it affects
                // every TMP component using that asset; the CJK asset is therefore attached once
                // per asset, not once per component.
                List<TMP_FontAsset> fallbacks = current.fallbackFontAssetTable;
                if (fallbacks == null)
                {
                    fallbacks = new List<TMP_FontAsset>();
                    current.fallbackFontAssetTable = fallbacks;
                }

                // On the early return TryAddCharacters is not called; later glyphs for that asset
                // come from the fallback's dynamic population.
                if (fallbacks.Contains(cjk)) return;
                fallbacks.Add(cjk);

                // 让回退字体现场生成需要的字形
                cjk.TryAddCharacters(value, false);
                // Marks the component dirty so its mesh is rebuilt with the new fallback glyphs.
                text.SetAllDirty();
            }
            catch (Exception ex)
            {
                if (_loggedTmpError) return;
                _loggedTmpError = true;
                Plugin.Log?.LogWarning("[GVZhCN] TMP 字体回退失败: " + ex.Message);
            }
        }

        private static TMP_FontAsset GetCjkTmpFont()
        {
            if (_triedTmpFont) return _cjkTmpFont;
            _triedTmpFont = true;

            // The TMP asset is built from the same OS font; _triedTmpFont is already set, so a
            // null here stays final for the session.
            Font source = GetCjkFont();
            if (source == null) return null;

            try
            {
                // 动态 SDF 字体，字符集自动扩展
                _cjkTmpFont = TMP_FontAsset.CreateFontAsset(
                    source,
                    90,                                       // samplingPointSize
                    9,                                        // atlasPadding
                    GlyphRenderMode.SDFAA,
                    1024, 1024,                               // atlas 尺寸
                    AtlasPopulationMode.Dynamic,
                    true);                                    // enableMultiAtlasSupport
                // A fixed name makes the generated asset identifiable among font assets.
                if (_cjkTmpFont != null) _cjkTmpFont.name = "GVZhCN-CJK";
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[GVZhCN] 创建 TMP 中文字体失败: " + ex.Message);
            }
            return _cjkTmpFont;
        }

        // ------------------------------------------------------- helpers

        internal static bool HasCjk(string value)
        {
            // Only U+4E00 to U+9FFF counts, so text made only of Chinese punctuation, full-width
            // forms or extension-block ideographs returns false and gets no font fallback.
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c >= '\u4E00' && c <= '\u9FFF') return true;   // CJK 统一表意文字
            }
            return false;
        }
    }
}

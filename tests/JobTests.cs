/*
 * Drives each plugin job end to end through the stub engine. A Host starts the plugin in a
 * temporary config folder, the test sets or looks up text the way the game does, and assertions
 * read back what the plugin left. Hooked lists the members the plugin must patch; the start test
 * and the unload test both check them by owner id. Objects placed in an inactive scene before the
 * Host exists show what happens to text written while no hook was installed.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
using Xunit;

namespace GokuVegetaZhCN.Tests
{
    /// <summary>One test a job of the plugin, each run from the plugin's start. Every test uses its own strings,
    /// since the plugin's lookup cache lives for the whole process.</summary>
    public class JobTests
    {
        /// <summary>
        /// In the stubs these are the places game text passes through: the two Language lookups,
        /// the Text and TMP_Text setters, TMP_Text.SetText (which stores text without the setter),
        /// and the OnEnable of each text component class.
        /// </summary>
        private static readonly MethodInfo[] Hooked =
        {
            AccessTools.Method(typeof(Language), "GetLocalizedStringByToken"),
            AccessTools.Method(typeof(Language), "GetString"),
            AccessTools.PropertySetter(typeof(Text), "text"),
            AccessTools.Method(typeof(Text), "OnEnable"),
            AccessTools.PropertySetter(typeof(TMP_Text), "text"),
            AccessTools.Method(typeof(TMP_Text), "SetText"),
            AccessTools.Method(typeof(TextMeshProUGUI), "OnEnable"),
            AccessTools.Method(typeof(TextMeshPro), "OnEnable")
        };

        private static bool IsHooked(MethodInfo method)
        {
            HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
            // Harmony gives null for a method it never patched; otherwise only ownership by the
            // plugin's Guid counts, so patches under another id are ignored.
            return info != null && info.Owners.Contains(Plugin.Guid);
        }

        /// <summary>
        /// A new asset per call, built from a Latin-only stub font, so any fallback the plugin
        /// attaches lands here and not on TMP_FontAsset.Default, which every component shares and
        /// later tests would see.
        /// </summary>
        private static TMP_FontAsset GameTmpFont()
        {
            return TMP_FontAsset.CreateFontAsset(new UnityEngine.Font("Game"), 90, 9, GlyphRenderMode.SDFAA,
                1024, 1024, AtlasPopulationMode.Dynamic, true);
        }

        [Fact]
        public void Start_BindsTheOptionsLoadsTheTablesAndInstallsEveryHook()
        {
            using (Host host = new Host())
            {
                // The stub ConfigFile rewrites the file on each Bind, so after start it holds
                // every bound option at its default, with bools written as True or False by
                // Convert.ToString.
                string cfg = File.ReadAllText(Path.Combine(host.Dir, Plugin.Guid + ".cfg"));
                Assert.Contains("[General]", cfg);
                Assert.Contains("Enabled = True", cfg);
                Assert.Contains("UseOsFontFallback = True", cfg);
                Assert.Contains("[Debug]", cfg);
                Assert.Contains("LogUntranslated = False", cfg);
                // Non-empty counts show exact entries and regex rules both loaded, although a
                // fresh user table holds only comments.
                Assert.True(Translation.Count > 0 && Translation.RuleCount > 0);
                Assert.All(Hooked, method => Assert.True(IsHooked(method), method.Name));
            }
        }

        [Fact]
        public void Tables_TemplateIsCreatedAndUserLinesOverrideOrAdd()
        {
            // With no user table given, start writes a template in which every line is a comment,
            // so it adds no entries.
            using (Host host = new Host())
                Assert.All(File.ReadAllLines(host.UserTable), line => Assert.StartsWith("#", line));

            // Galick Gun and the new line come from the user table, while Final Flash, absent from
            // it, still resolves, so user lines are layered on the other entries rather than
            // replacing them.
            using (new Host(userTable: "Galick Gun\t咖喱光线\nA user line\t用户词条\n"))
            {
                Assert.Equal("咖喱光线", Host.Game("Galick Gun"));
                Assert.Equal("用户词条", Host.Game("A user line"));
                Assert.Equal("终极闪光", Host.Game("Final Flash"));
            }
        }

        [Fact]
        public void Language_ReturnsExactEntriesAndRuleResultsInChinese()
        {
            using (new Host())
            {
                Assert.Equal("元气弹", Host.Game("Spirit Bomb"));
                Assert.Equal("赛亚人的骄傲\n生命值越低，伤害越高。", Host.Game("Saiyan Pride\nDamage rises as health falls."));
                // Markup tags, the values 350% and 12.5 and the full-width comma pass through
                // unchanged while the words around them are replaced.
                Assert.Equal("造成 <style=cIsDamage>350% 伤害</style>，消耗 <color=#03bcff>12.5 气</color>",
                    Host.Game("Deal <style=cIsDamage>350% damage</style>，Costs <color=#03bcff>12.5 Ki</color>"));
            }
        }

        [Fact]
        public void Ugui_TextIsTranslatedBySetterAndOnEnable_InputFieldKept_FontSwappedForChinese()
        {
            // Written while no plugin exists, so the unhooked setter keeps the English until the
            // scene is activated inside the Host.
            GameObject scene = new GameObject("Scene");
            scene.SetActive(false);
            Text placed = scene.AddComponent<Text>();
            placed.text = "Instant Transmission";

            using (new Host())
            {
                Text text = new GameObject("Text").AddComponent<Text>();
                text.text = "Big Bang Attack";
                Assert.Equal("大爆炸冲击波", text.text);
                // Translated text also gets a CJK-capable font: in the stubs only a font from
                // CreateDynamicFontFromOSFont reports having this character.
                Assert.True(text.font.HasCharacter('中'));

                Text english = new GameObject("Text").AddComponent<Text>();
                english.text = "No translation for this one";
                // Text with no translation keeps the default Arial, so the font swap follows
                // translation and does not reach every component.
                Assert.Equal("Arial", english.font.name);

                scene.SetActive(true);
                // Activation sends OnEnable, whose hook translates text that was placed before the
                // plugin started.
                Assert.Equal("瞬间移动", placed.text);

                InputField input = new GameObject("InputField").AddComponent<InputField>();
                // The Text is parented under the InputField object, which GetComponentInParent
                // finds; Goku, which the built-in table turns into Chinese elsewhere, stays as
                // typed here.
                input.textComponent = new GameObject("Text") { parent = input.gameObject }.AddComponent<Text>();
                input.textComponent.text = "Goku";
                Assert.Equal("Goku", input.textComponent.text);
            }
        }

        [Fact]
        public void Tmp_TextIsTranslatedByTextSetTextAndOnEnable_CjkFallbackAttachedOnce()
        {
            GameObject scene = new GameObject("Scene");
            scene.SetActive(false);
            TextMeshPro placed = scene.AddComponent<TextMeshPro>();
            placed.text = "Ki Blast";

            using (new Host())
            {
                TMP_FontAsset font = GameTmpFont();
                TextMeshProUGUI first = new GameObject("TMP").AddComponent<TextMeshProUGUI>();
                TextMeshProUGUI second = new GameObject("TMP").AddComponent<TextMeshProUGUI>();
                // Both components share one asset, so the single fallback asserted below shows it
                // is attached once per asset and not once per component.
                first.font = second.font = font;

                first.text = "Super Saiyan";
                // SetText bypasses the text setter in the stub, so this result comes only through
                // its own hook.
                second.SetText("Vanish and reappear a short distance away.");
                Assert.Equal("超级赛亚人", first.text);
                Assert.Equal("消失并在不远处重新出现。", second.text);
                Assert.Single(font.fallbackFontAssetTable);
                // Found through the fallback: searchFallbacks is true, tryAddCharacter is false,
                // and the Latin-only source font cannot hold the character.
                Assert.True(font.HasCharacter('超', true, false));

                scene.SetActive(true);
                // The placed component is a TextMeshPro, so this covers that class's own OnEnable
                // hook.
                Assert.Equal("气功弹", placed.text);
            }
        }

        [Fact]
        public void Export_UpdateWritesUntranslatedAfter20Seconds_OnDestroyWritesAgain()
        {
            using (Host host = new Host("[Debug]\nLogUntranslated = true\n", "Final Flash Max\tFinal Flash MAX\n"))
            {
                Host.Game("Nothing translates this line");
                // The first lookup misses and is noted; the second hits a user entry whose result
                // still looks English, and the dump below shows that setting such a result on a
                // Text is not noted.
                new GameObject("Text").AddComponent<Text>().text = Host.Game("Final Flash Max");
                // Each frame adds one second to the shared clock: 20 frames leave no dump, and the
                // 21st writes it.
                host.Frames(20);
                Assert.False(File.Exists(Plugin.DumpPath));
                host.Frames(1);
                Assert.Equal(new[] { "Nothing translates this line" }, File.ReadAllLines(Plugin.DumpPath));

                File.Delete(Plugin.DumpPath);
                Host.Game("Another line left in English");
                // A new miss followed by 40 more frames brings no second timed write.
                host.Frames(40);
                Assert.False(File.Exists(Plugin.DumpPath));
                UnityEngine.Object.Destroy(host.Plugin);
                // OnDestroy writes both the line already exported and the new one, so a write does
                // not clear what was noted.
                Assert.Equal(2, File.ReadAllLines(Plugin.DumpPath).Length);
            }
        }

        [Fact]
        public void Switches_EnabledOffLeavesEnglish_FontFallbackOffLeavesFonts()
        {
            // With Enabled off, both the Language lookup and the Text setter hand back the
            // English.
            using (new Host("[General]\nEnabled = false\n"))
            {
                Assert.Equal("Vegeta", Host.Game("Vegeta"));
                Text text = new GameObject("Text").AddComponent<Text>();
                text.text = "Vegeta";
                Assert.Equal("Vegeta", text.text);
            }

            // With only the font fallback off, translation still happens, but Text keeps Arial and
            // the TMP asset gets no fallback table.
            using (new Host("[General]\nUseOsFontFallback = false\n"))
            {
                Text text = new GameObject("Text").AddComponent<Text>();
                text.text = "Transform into a Super Saiyan, increasing damage and movement speed.";
                Assert.Equal("变身超级赛亚人，提升伤害与移动速度。", text.text);
                Assert.Equal("Arial", text.font.name);

                TextMeshProUGUI tmp = new GameObject("TMP").AddComponent<TextMeshProUGUI>();
                tmp.font = GameTmpFont();
                tmp.text = "Fire a ball of Ki that explodes on impact.";
                Assert.Equal("发射一颗命中即爆炸的气弹。", tmp.text);
                Assert.Null(tmp.font.fallbackFontAssetTable);
            }
        }

        [Fact]
        public void Unload_RemovesTheHooksAndTextStaysAsWritten()
        {
            Host host = new Host();
            // Dispose destroys the plugin, which sends OnDestroy, before any check runs.
            host.Dispose();

            Assert.DoesNotContain(Hooked, IsHooked);
            // Kamehameha is translated while the plugin runs, as the note test shows, so English
            // here shows both the lookup and the setter are unhooked.
            Assert.Equal("Kamehameha", Host.Game("Kamehameha"));
            Text text = new GameObject("Text").AddComponent<Text>();
            text.text = "Kamehameha";
            Assert.Equal("Kamehameha", text.text);
        }
    }
}

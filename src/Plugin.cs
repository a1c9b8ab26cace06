/*
 * BepInEx entry point that wires the localization together. Awake binds three config options,
 * loads the built-in and user translation tables, and only then installs the Harmony patches,
 * because the patches translate through Translation as soon as they are active. When
 * LogUntranslated is on, Update writes the untranslated-text list to DumpPath once, after a
 * 20-second delay, and OnDestroy writes it again unconditionally before removing the patches.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GokuVegetaZhCN.Patches;

namespace GokuVegetaZhCN
{
    /// <summary>
    /// The soft dependencies only make BepInEx load this plugin after the character add-ons when
    /// they are installed; the plugin still loads without them.
    /// </summary>
    [BepInPlugin(Guid, "Goku & Vegeta 中文本地化", Version)]
    [BepInDependency(GokuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VegetaGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(KingModUtilitiesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.local.gokuvegeta.zhcn";
        public const string Version = "1.0.2";
        public const string GokuGuid = "com.Talnetix.GokuMod";
        public const string VegetaGuid = "com.Talnetix.VegetaMod";
        public const string KingModUtilitiesGuid = "com.Talnetix.KingModUtilities";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so the patch and translation code can read live values without an instance; they
        /// stay null until Awake runs, which Translation.Note checks for.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LogUntranslated;
        internal static ConfigEntry<bool> UseOsFontFallback;

        private Harmony _harmony;

        // 延迟导出：未翻译的条目在游戏运行后才陆续出现，
        // 因此采用基于时间的退避导出，而不是只在启动时抓一遍。
        private float _nextFlush;
        /// <summary>
        /// Once true, the timed export stops for the rest of the session; strings missed later
        /// reach disk only through OnDestroy.
        /// </summary>
        private bool _flushed;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "启用 Goku / Vegeta 的界面与技能文本汉化。关闭后完全恢复英文。");
            UseOsFontFallback = Config.Bind("General", "UseOsFontFallback", true,
                "当界面字体缺少中文字形时，自动改用系统中文字体（微软雅黑 / 黑体等）。"
                + "关闭后中文可能显示为方框。");
            LogUntranslated = Config.Bind("Debug", "LogUntranslated", false,
                "把没有翻译到的英文写入 BepInEx/config/GokuVegetaZhCN/untranslated.txt，便于补充词条。");

            Translation.Load(Paths.ConfigPath);

            _harmony = new Harmony(Guid);
            Patches.Patches.Apply(_harmony);

            Log.LogInfo("[GVZhCN] 已加载："
                + Translation.Count + " 条词条，"
                + Translation.RuleCount + " 条规则。");
        }

        private void Update()
        {
            if (!LogUntranslated.Value || _flushed) return;

            float now = UnityEngine.Time.realtimeSinceStartup;

            // 首次到点只记录起点，不立即导出：保证菜单、HUD 等晚到文本有机会被抓全。
            if (_nextFlush <= 0f)
            {
                _nextFlush = now + 20f;
                return;
            }

            if (now < _nextFlush) return;

            // With nothing missing yet, _flushed stays false and the check repeats every 20
            // seconds. Example: first Update at 3s sets the deadline to 23s; at 23s with 12
            // entries the file is written and timed exports end; with 0 entries the next try is at
            // 43s.
            if (Translation.MissingCount > 0)
            {
                Translation.FlushMissing(DumpPath);
                _flushed = true;
            }

            _nextFlush = now + 20f;
        }

        internal static string DumpPath
        {
            get { return Path.Combine(Paths.ConfigPath, "GokuVegetaZhCN", "untranslated.txt"); }
        }

        private void OnDestroy()
        {
            // 销毁时无视退避计时无条件落盘一次，避免尚未导出的条目丢失。
            try
            {
                // The null check covers destruction before Awake has bound the entry.
                if (LogUntranslated != null && LogUntranslated.Value)
                    Translation.FlushMissing(DumpPath);
            }
            catch
            {
                // 插件卸载阶段无法可靠执行日志/文件 IO，吞掉异常以避免影响游戏退出。
            }

            // UnpatchSelf removes only the patches made under this plugin's Harmony id.
            try { _harmony?.UnpatchSelf(); } catch { }
        }
    }
}

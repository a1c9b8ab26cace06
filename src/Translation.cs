/*
 * Holds the translation tables and answers lookups. Exact English strings map to Chinese through
 * Map; anything else is rewritten by regex rules applied repeatedly until the text stops changing.
 * Load rebuilds everything from the embedded TSV and then the user TSV in the config folder, so
 * user lines replace built-in values with the same key and user rules run after built-in rules.
 * Values records every translation so an already translated string is not fed through the rules
 * again. Strings left unchanged are gathered by Note and written out by FlushMissing for the
 * plugin's export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace GokuVegetaZhCN
{
    internal static class Translation
    {
        /// <summary>
        /// Manifest name of the built-in table; if no resource has this name the built-in table is
        /// simply empty.
        /// </summary>
        private const string ResourceName = "GokuVegetaZhCN.translations.tsv";

        // 复合句逐遍应用正则规则时的最大迭代次数，防止万一出现相互触发的规则陷入死循环。
        private const int MaxPasses = 24;

        /// <summary>
        /// One parsed "re:" line: the compiled pattern and its .NET replacement string, in which $1
        /// and similar refer to capture groups.
        /// </summary>
        private struct RegexRule
        {
            public Regex Regex;
            public string Replacement;
        }

        private static readonly Dictionary<string, string> Map =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Rules keep file order, embedded before user, and ApplyRulesOnce runs them in that order,
        /// so each rule sees the previous rule's output.
        /// </summary>
        private static readonly List<RegexRule> Rules = new List<RegexRule>();

        private static readonly HashSet<string> Missing =
            new HashSet<string>(StringComparer.Ordinal);

        // 所有译文的集合。用于防止“译文再次被当作原文”的二次改写。
        private static readonly HashSet<string> Values =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Snapshots taken at the end of Load or LoadForTest; they do not follow later changes to
        /// the tables.
        /// </summary>
        public static int Count { get; private set; }
        public static int RuleCount { get; private set; }

        // ------------------------------------------------------------------ 加载

        public static void Load(string configDir)
        {
            // Clearing all four collections makes Load repeatable: a second call starts fresh
            // instead of merging into old entries.
            Map.Clear();
            Rules.Clear();
            Values.Clear();
            Missing.Clear();

            // 1) 内置词条（嵌在 DLL 里）
            ParseInto(ReadEmbedded());

            // 2) 用户覆盖表：不存在就生成一个带注释的空表，后续补词不用重编译
            try
            {
                // If the folder or file cannot be created or read, the exception is logged below
                // and the built-in entries still stand.
                string dir = Path.Combine(configDir, "GokuVegetaZhCN");
                string path = Path.Combine(dir, "translations.tsv");
                Directory.CreateDirectory(dir);

                if (File.Exists(path))
                {
                    ParseInto(File.ReadAllText(path, Encoding.UTF8));
                }
                else
                {
                    // Every template line starts with '#', so ParseInto skips them all and a
                    // freshly created file adds no entries.
                    File.WriteAllText(path,
                        "# GokuVegetaZhCN 用户覆盖表\n" +
                        "# 内置词条已编译进插件；这里只需写想覆盖或补充的条目。\n" +
                        "# 格式：原文<TAB>译文。键以 re: 开头表示正则；\\n 表示换行。\n" +
                        "# 注意：原文与译文之间必须是一个制表符，用空格分隔不会生效。\n" +
                        "# 用户表在内置表之后解析，因此同键会覆盖内置译文。\n" +
                        "# 示例（去掉行首 # 即可生效）：\n" +
                        "# Kamehameha\t龟派气功\n" +
                        "# re:Costs <color=#03bcff>([\\d.]+) Ki</color>\t消耗 <color=#03bcff>$1 气</color>\n",
                        new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[GVZhCN] 外部词条加载失败: " + ex.Message);
            }

            Count = Map.Count;
            RuleCount = Rules.Count;
        }

        // 内部测试入口：仅解析给定的词条文本，不触碰任何文件系统或嵌入资源。
        internal static void LoadForTest(string text)
        {
            Map.Clear();
            Rules.Clear();
            Values.Clear();
            Missing.Clear();

            // Null input is treated as an empty table.
            ParseInto(text ?? string.Empty);

            Count = Map.Count;
            RuleCount = Rules.Count;
        }

        private static string ReadEmbedded()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // A null stream means no resource with that name, handled as an empty table.
                using (Stream stream = asm.GetManifestResourceStream(ResourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log?.LogWarning("[GVZhCN] 内嵌词条表缺失。");
                        return string.Empty;
                    }
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[GVZhCN] 读取内嵌词条失败: " + ex.Message);
                return string.Empty;
            }
        }

        private static void ParseInto(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            // All three line endings are accepted so files saved with CRLF, LF or CR parse alike;
            // "\r\n" comes first so it is taken as one separator rather than two.
            string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Only a '#' in the very first column marks a comment; a line with a leading space
                // before '#' is parsed.
                if (line.Length == 0 || line[0] == '#') continue;

                // Only the first tab splits key from value, so a value may contain further raw
                // tabs; tab <= 0 drops lines with no tab, lines starting with a tab, and lines
                // separated by spaces.
                int tab = line.IndexOf('\t');
                if (tab <= 0) continue;

                // Unescape runs before the "re:" test, so in patterns \\n becomes a real newline
                // and \\\\ a single backslash, while regex escapes such as \d survive because
                // unknown escapes are kept as they are.
                string key = Unescape(line.Substring(0, tab));
                string value = Unescape(line.Substring(tab + 1));
                if (key.Length == 0) continue;

                // The prefix test is ordinal and case-sensitive, so "RE:" starts a plain map key.
                if (key.StartsWith("re:", StringComparison.Ordinal))
                {
                    string pattern = key.Substring(3);
                    if (pattern.Length == 0) continue;
                    try
                    {
                        // Compiled trades slower startup for faster matching, since every rule can
                        // run on every text write.
                        Rules.Add(new RegexRule
                        {
                            Regex = new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant),
                            Replacement = value
                        });
                    }
                    catch (Exception ex)
                    {
                        // An invalid pattern is skipped with a warning; its replacement is still
                        // added to Values below.
                        Plugin.Log?.LogWarning("[GVZhCN] 正则无效 '" + pattern + "': " + ex.Message);
                    }
                }
                else
                {
                    // Indexer assignment lets a later line, such as one from the user table,
                    // replace an earlier value for the same key.
                    Map[key] = value;
                }
                // Rule replacements are added too, so a string exactly equal to a rule's raw
                // replacement text is treated as already translated.
                Values.Add(value);
            }
        }

        // ------------------------------------------------------------ 翻译查询

        // 把一段英文文本翻成中文。没有命中就返回原文（调用方据此判断要不要记入清单）。
        public static string Translate(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // Text with no A-Z or a-z letter, such as numbers or all-Chinese strings, is returned
            // unchanged.
            if (!HasAsciiLetter(value)) return value;            // 纯中文 / 纯数字，直接放行

            string hit;
            // An exact match wins before any rule is tried.
            if (Map.TryGetValue(value, out hit)) return hit;

            // 本身就是已被翻译过的译文，不重复改写
            if (Values.Contains(value)) return value;

            // With no rules the input comes back as the same instance, which callers read as a
            // miss.
            if (Rules.Count == 0) return value;

            // 复合句可能同时匹配多条规则，规则之间还可能相互触发：
            // 每一遍用上一遍输出去喂规则，直到稳定或达到上限。
            string result = value;
            // Example: a rule turning "Costs 5 Ki" into its Chinese form changes the text on pass
            // 1; pass 2 finds nothing more to change and the loop stops with the pass-1 result.
            // Rules that keep rewriting each other stop after 24 passes with the last pass's
            // output.
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                string next = ApplyRulesOnce(result);
                // Ordinal equality with the previous pass marks a fixed point.
                if (string.Equals(next, result, StringComparison.Ordinal)) break;
                result = next;
            }
            return result;
        }

        // 逐条规则过一遍一次输入，返回最终输出。用于 Translate 的逐遍迭代。
        private static string ApplyRulesOnce(string input)
        {
            string output = input;
            for (int i = 0; i < Rules.Count; i++)
            {
                RegexRule rule = Rules[i];
                // IsMatch first avoids building a new string for rules that do not apply.
                if (!rule.Regex.IsMatch(output)) continue;
                output = rule.Regex.Replace(output, rule.Replacement);
            }
            return output;
        }

        // 未命中时把原文记入缺失清单（可选导出）。
        public static string TranslateAndNote(string value)
        {
            string hit = Translate(value);
            // A translation identical to its input cannot be told apart from a miss, so it is
            // noted as well.
            if (!string.Equals(hit, value, StringComparison.Ordinal)) return hit;
            Note(value);
            return value;
        }

        public static void Note(string value)
        {
            // Does nothing before Plugin.Awake has bound the option or while the option is off.
            if (Plugin.LogUntranslated == null || !Plugin.LogUntranslated.Value) return;
            // Strings shorter than 3 or longer than 400 characters are never recorded.
            if (string.IsNullOrEmpty(value) || value.Length < 3 || value.Length > 400) return;

            // 必须含有拉丁字母、不含 CJK。
            // 纯数字 / 纯标点 / 已译文一律跳过。
            if (!HasAsciiLetter(value) || ContainsCjk(value)) return;

            // 句子至少包含一个空格：能过滤掉绝大多数 ID 型常量（DroneWeaponsBullet2AltMaster 等），
            // 把报告压缩到真正需要翻译的界面 / 描述文本级别。
            if (value.IndexOf(' ') < 0) return;

            // At 4000 distinct strings new ones are dropped and stored ones kept; duplicates never
            // count since the set ignores them.
            if (Missing.Count >= 4000) return;          // 防止内存无限增长
            Missing.Add(value);
        }

        public static int MissingCount { get { return Missing.Count; } }

        public static void FlushMissing(string path)
        {
            // Each call rewrites the whole file from the set, so repeated exports from Update and
            // OnDestroy leave one line per string, in set enumeration order.
            if (Missing.Count == 0) return;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllLines(path, Missing, new UTF8Encoding(false));
                Plugin.Log?.LogInfo("[GVZhCN] 已导出 " + Missing.Count + " 条未翻译文本到 " + path);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[GVZhCN] 导出未翻译文本失败: " + ex.Message);
            }
        }

        // -------------------------------------------------------------- helpers

        private static bool HasAsciiLetter(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) return true;
            }
            return false;
        }

        private static bool ContainsCjk(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c >= '\u4E00' && c <= '\u9FFF') return true;
            }
            return false;
        }

        /// <summary>
        /// Example: "a\\nb" becomes a, newline, b; "\\q" stays "\\q"; a lone trailing backslash is
        /// kept.
        /// </summary>
        private static string Unescape(string value)
        {
            // Strings with no backslash are returned as the same instance without copying.
            if (value.IndexOf('\\') < 0) return value;
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c != '\\' || i + 1 >= value.Length) { sb.Append(c); continue; }
                char d = value[++i];
                switch (d)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(d); break;   // 未知转义保留原样
                }
            }
            return sb.ToString();
        }
    }
}

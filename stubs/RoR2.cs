// Stand-in for the game's Language: the English strings that the character add-ons register by token.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2
{
    public class Language
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static Language currentLanguage { get; } = new Language();

        /// <summary>How an add-on registers its text.</summary>
        public void SetStringByToken(string token, string localizedString)
        {
            _strings[token] = localizedString;
        }

        /// <summary>The text registered under the token, or the token itself when there is none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token)
        {
            string value;
            return _strings.TryGetValue(token, out value) ? value : token;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetString(string token)
        {
            return currentLanguage.GetLocalizedStringByToken(token);
        }
    }
}

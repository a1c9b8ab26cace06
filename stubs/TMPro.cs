// Stand-in for TextMeshPro: text components and SDF font assets with fallbacks. Nothing is rendered.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Dynamic
    }

    public class TMP_FontAsset : Object
    {
        /// <summary>The asset new components get, shared by all of them as in the engine.</summary>
        internal static readonly TMP_FontAsset Default = new TMP_FontAsset(new Font("LiberationSans"));

        private readonly Font _source;
        private readonly HashSet<char> _characters = new HashSet<char>();

        private TMP_FontAsset(Font source)
        {
            _source = source;
            name = source.name + " SDF";
        }

        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight,
            AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            return new TMP_FontAsset(font);
        }

        /// <summary>Its own characters, then, when asked, those of its fallbacks.</summary>
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter)
        {
            if (_characters.Contains(character)) return true;
            if (tryAddCharacter && TryAddCharacters(character.ToString(), false)) return true;
            if (!searchFallbacks || fallbackFontAssetTable == null) return false;
            foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
                if (fallback.HasCharacter(character, true, tryAddCharacter)) return true;
            return false;
        }

        /// <summary>Adds those characters its source font has; true when it has them all.</summary>
        public bool TryAddCharacters(string characters, bool includeFontFeatures)
        {
            bool all = true;
            foreach (char c in characters)
            {
                if (_source.HasCharacter(c)) _characters.Add(c);
                else all = false;
            }
            return all;
        }
    }

    public class TMP_Text : MonoBehaviour
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value; }
        }

        public TMP_FontAsset font { get; set; } = TMP_FontAsset.Default;

        /// <summary>Stores the text without going through the text setter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetText(string sourceText, bool syncTextInputBox = true)
        {
            _text = sourceText;
        }

        /// <summary>Nothing is rendered, so there is no mesh to rebuild.</summary>
        public void SetAllDirty()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
        }
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
        }
    }
}

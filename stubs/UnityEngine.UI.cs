// Stand-in for Unity's UGUI text and input field components.
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value; }
        }

        /// <summary>New components start with the engine's built-in Latin font.</summary>
        public Font font { get; set; } = new Font("Arial");
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable()
        {
        }
    }

    public class InputField : MonoBehaviour
    {
        public Text textComponent { get; set; }
    }
}

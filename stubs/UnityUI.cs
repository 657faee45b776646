// Stand-in for Unity's UI module (UnityEngine.UI), not the real thing: the text, input field and
// button components hold their values, and a button runs its listeners when the host clicks it.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
        public TextAnchor alignment;
        public bool supportRichText;
    }

    public class InputField : MonoBehaviour
    {
        public enum ContentType { Standard }

        private string m_text = "";

        public bool isFocused;
        public int characterLimit;

        public string text
        {
            get => m_text;
            set => m_text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
        }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }
}

// Stand-in for the game's UI helpers: CustomButton and TextProcessor.
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace UI
{
    public class CustomButton : Selectable
    {
        public bool useLabel = true, useLocalizationString = true, useSounds = true;
        public UnityEvent onSubmit = new UnityEvent(), onEnter = new UnityEvent(), onExit = new UnityEvent(), onDown = new UnityEvent(), onUp = new UnityEvent();
    }

    public static class TextProcessor
    {
        // The localized text with the game's custom tags opened.
        public static string Process(LocalizedString text)
        {
            var s = text == null ? "" : text.GetLocalizedString() ?? "";
            foreach (var tag in Utils.CustomTmpTags.tagToOpenValue) s = s.Replace(tag.Key, tag.Value);
            return s;
        }
    }
}

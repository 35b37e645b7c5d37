// Stand-in for the game's localized label.
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

namespace TLDLocalization
{
    // Puts a localized string into the label on the same object.
    public class LocalizedLabel : MonoBehaviour
    {
        public LocalizedString text = new LocalizedString();

        private void OnEnable()
        {
            var label = GetComponent<TMP_Text>();
            if (label) label.text = text.GetLocalizedString();
        }
    }
}

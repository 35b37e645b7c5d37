namespace LanleVo.CustomContent
{
    // Packs a card slot, an affix index and a pair number into one negative
    // int; values above -1000 are not markers.
    internal static class SpawnMarker
    {
        /// <summary>
        /// Markers are at most -1000, so any value above that passes through as an ordinary number.
        /// </summary>
        private const int Base = 1000;
        private const int AffixSlots = 100;
        private const int PairStride = 100000;
        internal const int MaxPair = 999;

        internal static int Encode(int slot, int affixIndex, int pair = 0)
        {
            // Negative affix indexes become 0; 100 or more can't fit in two digits.
            var affix = affixIndex < 0 ? 0 : affixIndex;
            if (affix >= AffixSlots)
            {
                Plugin.Log.LogWarning($"SpawnMarker: affix {affix} doesn't fit, dropping it");
                affix = 0;
            }
            // A pair out of range is dropped to 0; below 1000 a marker stays above CardKit's, which start at -100001000.
            if (pair < 0 || pair > MaxPair)
                pair = 0;
            // For example, slot 3, affix 7, pair 2 encode to -(1000 + 200000 + 300 + 7) = -201307.
            return -(Base + pair * PairStride + slot * AffixSlots + affix);
        }

        internal static bool TryDecode(int value, out int slot, out int affixIndex)
            => TryDecode(value, out slot, out affixIndex, out _);

        internal static bool TryDecode(int value, out int slot, out int affixIndex, out int pair)
        {
            slot = -1;
            affixIndex = 0;
            pair = 0;
            if (value > -Base) return false;

            var rest = -value - Base;
            pair = rest / PairStride;
            // Slot is taken as what remains below the pair stride, so it holds only up to 999.
            rest %= PairStride;
            slot = rest / AffixSlots;
            affixIndex = rest % AffixSlots;
            return true;
        }
    }
}

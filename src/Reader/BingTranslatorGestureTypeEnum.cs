/*
 * Gestures that can open the translator: none, tap-hold, swipe-up, either.
 */
namespace TXTReader.Reader
{
    public enum BingTranslatorGestureTypeEnum
    {
        none,
        tap_hold,
        swipe_up,
        tap_hold_or_swipe_up
    }
}

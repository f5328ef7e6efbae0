/*
 * Names the two background choices, default or customized.
 */
namespace TXTReader.Reader
{
    public enum BackgroundTypeEnum
    {
        default_background,
        customized_background
    }
}

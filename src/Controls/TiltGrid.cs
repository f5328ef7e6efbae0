/*
 * A Grid subclass that pages register as a tiltable item type.
 */
using System.Windows.Controls;

namespace TXTReader.Controls
{
    public class TiltGrid : Grid
    {
    }
}

// Stand-in for the game's rounded gradient image.
using UnityEngine.UI;

namespace UI.VectorGraphics
{
    public class GradientImageWithBorderRadius : Image
    {
    }
}

using Obstacles;
using UnityEngine;

namespace LanleVo.CustomContent;

/// <summary>Drives the target's local position from the three animated channels.</summary>
internal sealed class NetworkAnimatedPosition : NetworkAnimatedTransformation
{
    /// <summary>
    /// Each channel value becomes the target's local position directly.
    /// </summary>
    public override void UpdateValues()
    {
        target.localPosition = new Vector3(x.value, y.value, z.value);
    }

    /// <summary>
    /// Left empty on purpose, so this transformation shows no editor preview.
    /// </summary>
    public override void DoPreview()
    {
    }
}

// Stand-in for the game's effects components: the trails camera shader values and the skid marks.
using UnityEngine;

namespace Effects
{
    // Feeds the trails shaders the orthographic camera that films the tyre trails from above.
    public class TrailCameraShaderValuesAssigner : MonoBehaviour
    {
        public Camera trailCamera;

        private void LateUpdate()
        {
            if (!trailCamera) return;
            Shader.SetGlobalVector("_TrailsOrthoCamPosition", trailCamera.transform.position);
            Shader.SetGlobalFloat("_TrailsOrthoCam", trailCamera.orthographicSize);
        }
    }

    public class SkidMarkGenerator : MonoBehaviour
    {
    }
}

// Stand-in for the game's small helpers: Utils (SerializableGuid, TimeUtils, CustomTmpTags), CameraUtils.CameraManager and the Effects components (trail camera, skid marks).
using System;
using System.Collections.Generic;
using Game;
using Unity.Netcode;
using UnityEngine;

namespace Utils
{
    [Serializable]
    public class SerializableGuid
    {
        public string value;

        public SerializableGuid(Guid guid) => value = guid.ToString();

        public Guid Guid => Guid.TryParse(value, out var g) ? g : Guid.Empty;
        public override string ToString() => value;
    }

    public static class TimeUtils
    {
        // The local clock, and the session's clock (the host's, which is this process's).
        public static double LocalTimeSec => Time.timeAsDouble;
        public static double CurrentTimeOnServerSec => Time.timeAsDouble;
    }

    public static class CustomTmpTags
    {
        // The game's short text tags and the TextMeshPro markup they open.
        public static readonly Dictionary<string, string> tagToOpenValue = new Dictionary<string, string>
        {
            ["<danger>"] = "<color=#E0204A>",
            ["</danger>"] = "</color>",
            ["<bonus>"] = "<color=#3CC85A>",
            ["</bonus>"] = "</color>",
        };
    }
}

namespace CameraUtils
{
    // One main camera and one obstacle-placement camera per local player.
    public class CameraManager : MonoBehaviour
    {
        public static CameraManager instance;
        public List<Camera> playerCameras = new List<Camera>(), placementCameras = new List<Camera>();
        public bool obstaclePlacementView;

        private void Awake() => instance = this;

        public static (Camera, Camera) GetCamerasFromIndex(int localIndex) =>
            instance && localIndex >= 0 && localIndex < instance.playerCameras.Count
                ? (instance.playerCameras[localIndex], localIndex < instance.placementCameras.Count ? instance.placementCameras[localIndex] : null)
                : (null, null);

        public static void EnableObstaclePlacementView(bool enable)
        {
            if (!instance) return;
            instance.obstaclePlacementView = enable;
            foreach (var c in instance.placementCameras) if (c) c.enabled = enable;
            foreach (var c in instance.playerCameras) if (c) c.enabled = !enable;
        }
    }
}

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
        public int maxMarks = 512;
    }
}

// Stand-in for the game's CameraManager: each local player's race and placement cameras.
using System.Collections.Generic;
using UnityEngine;

namespace CameraUtils
{
    // One main camera and one obstacle-placement camera per local player.
    public class CameraManager : MonoBehaviour
    {
        public static CameraManager instance;
        public List<Camera> playerCameras = new List<Camera>(), placementCameras = new List<Camera>();

        private void Awake() => instance = this;

        public static (Camera, Camera) GetCamerasFromIndex(int localIndex) =>
            instance && localIndex >= 0 && localIndex < instance.playerCameras.Count
                ? (instance.playerCameras[localIndex], localIndex < instance.placementCameras.Count ? instance.placementCameras[localIndex] : null)
                : (null, null);

        public static void EnableObstaclePlacementView(bool enable)
        {
            if (!instance) return;
            foreach (var c in instance.placementCameras) if (c) c.enabled = enable;
            foreach (var c in instance.playerCameras) if (c) c.enabled = !enable;
        }
    }
}

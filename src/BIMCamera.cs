using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// 相机控制：看向标注相机，逐级放大
    /// </summary>
    public class BIMCamera
    {
        private readonly Camera _camera;

        public BIMCamera(Camera camera)
        {
            _camera = camera;
        }

        /// <summary>
        /// Moves the camera to the annotation camera's position and turns it to its target.
        /// </summary>
        public void lookAt(AnnotaionCamera camera)
        {
            _camera.transform.position = camera.position;
            _camera.transform.LookAt(camera.target, camera.up);
        }

        /// <summary>
        /// One level halves orthographicSize, as a two-finger spread to twice the distance does.
        /// </summary>
        public void zoomInNextLevel()
        {
            _camera.orthographicSize /= 2f;
        }
    }
}

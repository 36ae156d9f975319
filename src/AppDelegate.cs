using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// 程序入口：创建手势、相机控制、渲染、标注画布与Outlets
    /// </summary>
    public class AppDelegate : MonoBehaviour
    {
        public static AppDelegate instance { get; private set; }

        public BIMGesture gesture { get; private set; }

        public BIMCamera camera { get; private set; }

        public BIMRenderer renderer { get; private set; }

        private void Awake()
        {
            // Set before the parts are added, so their Awake and Start can already reach it.
            instance = this;
            gesture = gameObject.AddComponent<BIMGesture>();
            camera = new BIMCamera(Camera.main);
            renderer = new BIMRenderer();
            gameObject.AddComponent<BIMCanvas>();
            gameObject.AddComponent<Outlets>();
        }
    }
}

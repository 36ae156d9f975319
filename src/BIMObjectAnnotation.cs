/*
 * Holds the annotation for one selected scene object: its position and camera, its view and the
 * selected GameObject. It starts at the origin with the "more" icon registered for the normal
 * status, which is the image BIMCanvas needs to draw it.
 */
using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// BIM模型中对象的注记
    /// </summary>
    public class BIMObjectAnnotation : BIMAnnotation
    {
        /// <summary>
        /// 对象注释数据
        /// </summary>
        public Annotation annotation { get; set; }

        /// <summary>
        /// 注记视图
        /// </summary>
        public AnnotationView view = new AnnotationView(true);

        /// <summary>
        /// 所标注的BIM对象
        /// </summary>
        public GameObject selectedObject;

        /// <summary>
        /// Loaded once from Resources and shared by every instance.
        /// </summary>
        private static readonly Texture2D normalImage = Resources.Load<Texture2D>("more");

        public BIMObjectAnnotation()
        {
            annotation = new Annotation(Vector3.zero, new AnnotaionCamera(Vector3.zero, Vector3.zero, Vector3.zero));
            view.setImage(AnnotationView.DisplayStatus.normal, normalImage);
        }
    }
}

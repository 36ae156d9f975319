using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// 模型对象属性：选中时换为高亮材质，取消时换回
    /// </summary>
    public class BIMGameProperty : MonoBehaviour
    {
        private Material _normalMaterial;

        public void loadHighLightedMaterial()
        {
            // Keeps the first material, so a second highlight does not save the highlight itself.
            var renderer = GetComponent<Renderer>();
            if (_normalMaterial == null)
            {
                _normalMaterial = renderer.material;
                renderer.material = BIMMaterial.selectedMaterial(_normalMaterial.color);
            }
        }

        public void unloadHighLightedMaterial()
        {
            if (_normalMaterial != null)
            {
                GetComponent<Renderer>().material = _normalMaterial;
                _normalMaterial = null;
            }
        }
    }
}

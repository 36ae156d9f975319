/*
 * Builds two matching 14-point Arial label styles when the component starts, semi-transparent
 * black and mirrored, so text can sit against either the left or the right edge of its rect.
 */
using UnityEngine;

namespace BIMUnity
{
    public class BIMDebugger : MonoBehaviour
    {
        private long _markIndex = 0;
        private bool _showMarkOn = true;
        private GUIStyle _leftLabelStyle = new GUIStyle();
        private GUIStyle _rightLabelStyle = new GUIStyle();

        private void Start()
        {
            _leftLabelStyle.font = Font.CreateDynamicFontFromOSFont("Arial", 14);
            _leftLabelStyle.fontStyle = FontStyle.Normal;
            // Alpha 0.7 lets the scene show faintly through the black text.
            _leftLabelStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            _leftLabelStyle.contentOffset = new Vector2(5f, 0f);
            _leftLabelStyle.alignment = TextAnchor.MiddleLeft;
            _rightLabelStyle.font = Font.CreateDynamicFontFromOSFont("Arial", 14);
            _rightLabelStyle.fontStyle = FontStyle.Normal;
            _rightLabelStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            // The negative x offset mirrors the left style's +5, so right-aligned text sits 5
            // pixels inside the right edge.
            _rightLabelStyle.contentOffset = new Vector2(-5f, 0f);
            _rightLabelStyle.alignment = TextAnchor.MiddleRight;
        }

        void OnGUI()
        {
        }
    }
}

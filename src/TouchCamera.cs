/*
 * Turns touch input into moves of the main orthographic camera each frame. One finger pans; two
 * fingers pan, turn about the view axis and zoom around their midpoint. oldTouchPositions keeps
 * the previous frame's touches, and whether its slot 1 is null tells whether that frame had one
 * finger or two. When the finger count changes, the positions are only recorded, so the camera
 * does not jump.
 */
using UnityEngine;
using BIMUnity;

public class TouchCamera : MonoBehaviour
{
    private Vector2 oldTouchVector;
    private float oldTouchDistance;
    private Vector2?[] oldTouchPositions = {
        null,
        null
    };

    void Update()
    {
        if (Input.touchCount == 0)
        {
            oldTouchPositions[0] = oldTouchPositions[1] = null;
        }
        else if (Input.touchCount == 1)
        {
            // Tracking restarts when coming from no touch or from two fingers; otherwise the
            // finger pans.
            if (oldTouchPositions[0] == null || oldTouchPositions[1] != null)
            {
                oldTouchPositions[0] = Input.GetTouch(0).position;
                oldTouchPositions[1] = null;
            }
            else
            {
                Vector2 newTouchPosition = Input.GetTouch(0).position;
                // orthographicSize is half the view height, so 2*size/pixelHeight is world units
                // per pixel. For example, size 5 and 1000 px give 0.01, so a 100 px drag moves 1
                // unit, opposite the finger so the content follows it.
                transform.position += transform.TransformDirection((Vector3)((oldTouchPositions[0] - newTouchPosition) * Camera.main.orthographicSize / Camera.main.pixelHeight * 2f));
                oldTouchPositions[0] = newTouchPosition;
            }
        }
        else
        {
            // The first frame with two fingers only records the positions, length and direction
            // for the next frame.
            if (oldTouchPositions[1] == null)
            {
                oldTouchPositions[0] = Input.GetTouch(0).position;
                oldTouchPositions[1] = Input.GetTouch(1).position;
                oldTouchVector = (oldTouchPositions[0] - oldTouchPositions[1]).Value;
                oldTouchDistance = oldTouchVector.magnitude;
            }
            else
            {
                Vector2 screen = new Vector2(Camera.main.pixelWidth, Camera.main.pixelHeight);

                Vector2[] newTouchPositions = {
                    Input.GetTouch(0).position,
                    Input.GetTouch(1).position
                };
                Vector2 newTouchVector = newTouchPositions[0] - newTouchPositions[1];
                float newTouchDistance = newTouchVector.magnitude;

                // p0+p1−screen is twice the midpoint's offset from the screen centre, and times
                // size/screen.y it becomes a world offset. Adding the old offset here and
                // subtracting the new one after the turn and zoom keeps the point under the
                // fingers fixed.
                transform.position += transform.TransformDirection((Vector3)((oldTouchPositions[0] + oldTouchPositions[1] - screen) * Camera.main.orthographicSize / screen.y));
                // The 2D cross product over both lengths gives the sine of the turn. The clamp
                // keeps rounding inside Asin's range, and dividing by Mathf.Deg2Rad converts the
                // angle to degrees.
                transform.localRotation *= Quaternion.Euler(new Vector3(0, 0, Mathf.Asin(Mathf.Clamp((oldTouchVector.y * newTouchVector.x - oldTouchVector.x * newTouchVector.y) / oldTouchDistance / newTouchDistance, -1f, 1f)) / Mathf.Deg2Rad));
                // Spreading the fingers to twice their previous distance halves orthographicSize,
                // which zooms in two times.
                Camera.main.orthographicSize *= oldTouchDistance / newTouchDistance;
                transform.position -= transform.TransformDirection((Vector3)((newTouchPositions[0] + newTouchPositions[1] - screen) * Camera.main.orthographicSize / screen.y));

                oldTouchPositions[0] = newTouchPositions[0];
                oldTouchPositions[1] = newTouchPositions[1];
                oldTouchVector = newTouchVector;
                oldTouchDistance = newTouchDistance;
            }
        }
    }
}

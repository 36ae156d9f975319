/*
 * Declares the callback signatures for gesture input: taps and long presses get one Touch, drags
 * get the previous and current Touch, moves and zooms get both Touch arrays, and mouse and
 * keyboard handlers get plain values.
 */
using UnityEngine;

namespace BIMUnity
{
    public delegate void TouchTapHandler(Touch touch);

    public delegate void TouchDragHandler(Touch last, Touch current);

    public delegate void TouchMoveHandler(Touch[] lasts, Touch[] currents);

    public delegate void TouchZoomHandler(Touch[] lasts, Touch[] currents);

    public delegate void TouchLongPressHandler(Touch touch);

    public delegate void MouseClickHandler(int index, int count, Vector2 position);

    public delegate void MouseDragHandler(Vector2 delta);

    public delegate void MouseScrollWheelHandler(float delta);

    public delegate void KeyboardHandler(string key, Vector3 position);
}

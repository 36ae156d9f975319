/*
 * Checks TouchCamera's pan and pinch and BIMGesture's tap, long press, drag, two-finger move and
 * zoom, mouse click, wheel and key events. Tests set Input state and advance Engine one 60 fps
 * frame at a time. The constructor resets Engine, so every test starts with a fresh scene and
 * input. makeGesture logs each event as a string in _events, so tests compare which events fired
 * and in what order. Timing is given in frames: 15 frames are 0.25 s, 30 frames are 0.5 s and 90
 * frames are 1.5 s.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace BIMUnity.Tests
{
    /// <summary>
    /// TouchCamera and BIMGesture on scene objects, driven by engine frames at 60 fps.
    /// </summary>
    public class GestureTests
    {
        private const float _frame = 1f / 60f;

        private readonly List<string> _events = new List<string>();

        public GestureTests()
        {
            Engine.reset();
        }

        private static Touch touch(float x, float y, TouchPhase phase)
        {
            // tapCount is fixed at 1; gestures are told apart by phases and frame timing, not by
            // this field.
            return new Touch { position = new Vector2(x, y), phase = phase, tapCount = 1 };
        }

        private static void steps(int count)
        {
            for (int index = 0; index < count; index++)
            {
                Engine.step(_frame);
            }
        }

        private Camera makeCamera()
        {
            var obj = new GameObject("Main Camera");
            var camera = obj.AddComponent<Camera>();
            obj.AddComponent<TouchCamera>();
            return camera;
        }

        private BIMGesture makeGesture()
        {
            var gesture = new GameObject("Gesture").AddComponent<BIMGesture>();
            // Positions are logged through ToString, which the assertions expect as two-decimal
            // tuples such as (100.00, 100.00).
            gesture.touchTapEvent += t => _events.Add("tap " + t.position);
            gesture.touchLongPressEvent += t => _events.Add("long " + t.position);
            gesture.touchDragEvent += (last, now) => _events.Add("drag " + last.position + " " + now.position);
            gesture.touchMoveEvent += (lasts, nows) => _events.Add("move " + nows[0].position);
            gesture.touchZoomEvent += (lasts, nows) => _events.Add("zoom " + nows[0].position);
            gesture.mouseClickEvent += (index, count, position) => _events.Add("click " + index + " " + count + " " + position);
            gesture.mouseScrollWheelEvent += delta => _events.Add("scroll " + delta);
            gesture.keyboardEvent += (key, position) => _events.Add(key + " " + position);
            return gesture;
        }

        [Fact]
        public void oneFingerDragPansInCameraAxes()
        {
            var camera = makeCamera();
            camera.transform.position = new Vector3(1f, 2f, 3f);
            camera.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

            Input.setTouches(touch(500f, 400f, TouchPhase.Began));
            steps(1);
            Input.setTouches(touch(560f, 360f, TouchPhase.Moved));
            steps(1);

            // (-60, 40) px * 5 / 768 * 2 along right (0, 0, -1) and up (0, 1, 0).
            float unit = 5f / 768f * 2f;
            // With the camera yawed 90°, its right axis is (0, 0, −1) and its up axis is (0, 1,
            // 0). The finger moves (+60, −40) px, so the camera pans (−60, +40) px, each px worth
            // 10/768 units. That gives (1, 2 + 0.52, 3 + 0.78).
            Assert.Equal(new Vector3(1f, 2f + 40f * unit, 3f + 60f * unit), camera.transform.position);
        }

        [Fact]
        public void twoFingerSpreadHalvesSize()
        {
            var camera = makeCamera();

            // The fingers go from 100 px apart to 200 px apart around a fixed midpoint. Size 5
            // halves to 2.5, and the camera position stays at zero.
            Input.setTouches(touch(462f, 384f, TouchPhase.Began), touch(562f, 384f, TouchPhase.Began));
            steps(1);
            Input.setTouches(touch(412f, 384f, TouchPhase.Moved), touch(612f, 384f, TouchPhase.Moved));
            steps(1);

            Assert.Equal(2.5f, camera.orthographicSize, 4);
            Assert.Equal(Vector3.zero, camera.transform.position);
        }

        [Fact]
        public void releasedTouchTapsOnceAfterDelay()
        {
            makeGesture();

            Input.setTouches(touch(100f, 100f, TouchPhase.Began));
            steps(1);
            Input.setTouches();
            // No tap is reported 0.25 s after release. Exactly one has arrived 0.75 s after
            // release.
            steps(15);
            Assert.DoesNotContain(_events, e => e.StartsWith("tap"));

            steps(30);
            Assert.Single(_events, e => e.StartsWith("tap"));
        }

        [Fact]
        public void heldStillTouchLongPressesWithoutTap()
        {
            makeGesture();

            Input.setTouches(touch(100f, 100f, TouchPhase.Stationary));
            // After 90 stationary frames (1.5 s) and a release, there is one long press and no
            // tap.
            steps(90);
            Input.setTouches();
            steps(60);

            Assert.Single(_events, e => e.StartsWith("long"));
            Assert.DoesNotContain(_events, e => e.StartsWith("tap"));
        }

        [Fact]
        public void oneFingerMoveDragsAndCancelsTap()
        {
            makeGesture();

            Input.setTouches(touch(100f, 100f, TouchPhase.Began));
            steps(1);
            // A 30 px move within one frame gives a drag from the start point to the new point.
            Input.setTouches(touch(130f, 100f, TouchPhase.Moved));
            steps(1);
            Input.setTouches();
            steps(60);

            Assert.Contains("drag (100.00, 100.00) (130.00, 100.00)", _events);
            Assert.DoesNotContain(_events, e => e.StartsWith("tap"));

            // A slow drag, 3 pixels a frame, cancels the tap as well.
            for (int index = 0; index <= 20; index++)
            {
                // Frame 0 begins at x 100, and frames 1 to 20 step to 103, ..., 160: 60 px in
                // total with no large single step.
                Input.setTouches(touch(100f + 3f * index, 100f, index == 0 ? TouchPhase.Began : TouchPhase.Moved));
                steps(1);
            }
            Input.setTouches();
            steps(60);
            Assert.DoesNotContain(_events, e => e.StartsWith("tap"));
        }

        [Fact]
        public void twoFingersMoveTogetherOrZoom()
        {
            makeGesture();

            Input.setTouches(touch(100f, 100f, TouchPhase.Began), touch(200f, 100f, TouchPhase.Began));
            steps(1);
            // Both fingers shift 20 px together, which gives one move event. The next frame
            // spreads them from 100 px to 160 px apart, which gives one zoom event. No other
            // events are logged.
            Input.setTouches(touch(120f, 100f, TouchPhase.Moved), touch(220f, 100f, TouchPhase.Moved));
            steps(1);
            Input.setTouches(touch(90f, 100f, TouchPhase.Moved), touch(250f, 100f, TouchPhase.Moved));
            steps(1);

            Assert.Equal(new[] { "move (120.00, 100.00)", "zoom (90.00, 100.00)" }, _events);

            // A second finger landing a frame after the first gives no tap.
            Input.setTouches();
            steps(1);
            Input.setTouches(touch(100f, 100f, TouchPhase.Began));
            steps(1);
            // The second finger joins one frame after the first, which holds still. Both lift 30
            // frames later, and no tap is reported for either finger.
            Input.setTouches(touch(100f, 100f, TouchPhase.Stationary), touch(200f, 100f, TouchPhase.Began));
            steps(30);
            Input.setTouches();
            steps(60);
            Assert.DoesNotContain(_events, e => e.StartsWith("tap"));
        }

        [Fact]
        public void mouseClickReportsButtonAndCountAfterDelay()
        {
            makeGesture();

            Input.setMousePosition(new Vector3(40f, 50f, 0f));
            // The right button (index 1) is down for a single frame. No event appears on release;
            // after 30 more frames, one click reports button 1, count 1, at the mouse position.
            Input.setMouseButton(1, true);
            steps(1);
            Input.setMouseButton(1, false);
            steps(1);
            Assert.Empty(_events);

            steps(30);
            Assert.Equal(new[] { "click 1 1 (40.00, 50.00)" }, _events);
        }

        [Fact]
        public void wheelIsNegatedAndSpaceReportsPointer()
        {
            makeGesture();

            // A wheel delta of +2 is reported as −2. The space key reports the mouse position as a
            // three-component vector.
            Input.setMouseScrollDelta(new Vector2(0f, 2f));
            steps(1);
            Input.setMousePosition(new Vector3(300f, 200f, 0f));
            Input.setKeyDown("space");
            steps(1);

            Assert.Equal(new[] { "scroll -2", "space (300.00, 200.00, 0.00)" }, _events);
        }
    }
}

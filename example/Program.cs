// The host's part for a run without Unity, and no more: it makes what a scene would hold, steps frames
// at a fixed rate, and turns stdin lines into input or host requests. The hosting app stand-in prints
// every message it receives on one line to stdout.
using System;
using System.Globalization;
using BIMUnity;
using UnityEngine;

namespace BIMUnityExample
{
    public static class Program
    {
        public const float frameTime = 1f / 60f;

        public static void Main()
        {
            makeScene();
            string line;
            while ((line = Console.In.ReadLine()) != null)
                run(line);
        }

        /// <summary>
        /// The main camera with TouchCamera, looking at the model's wall, and an object with
        /// AppDelegate; the first frame starts them.
        /// </summary>
        public static void makeScene()
        {
            Engine.reset();
            var camera = new GameObject("Main Camera");
            camera.AddComponent<Camera>();
            camera.AddComponent<TouchCamera>();
            camera.transform.position = new Vector3(0f, 1.5f, -10f);
            camera.transform.LookAt(new Vector3(0f, 1.5f, 0f));
            new GameObject("AppDelegate").AddComponent<AppDelegate>();
            frames(frameTime);
        }

        /// <summary>
        /// One line: tap X Y | doubletap X Y | longpress X Y | drag X1 Y1 X2 Y2 | key NAME X Y |
        /// wait SECONDS | a JSON request {"type", "query"}. Points are screen points, y up.
        /// </summary>
        public static void run(string line)
        {
            line = line.Trim();
            if (line.StartsWith("{"))
            {
                Outlets.instance.unityQuery(line);
                frames(frameTime);
                return;
            }
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var n = Array.ConvertAll(words, word =>
            {
                float value;
                return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
            });
            switch (words.Length > 0 ? words[0] : string.Empty)
            {
            case "tap":
                touch(new Vector2(n[1], n[2]), 1, 0f);
                break;
            case "doubletap":
                touch(new Vector2(n[1], n[2]), 1, 0f);
                touch(new Vector2(n[1], n[2]), 2, 0f);
                break;
            case "longpress":
                touch(new Vector2(n[1], n[2]), 1, 1.5f);
                break;
            case "drag":
                drag(new Vector2(n[1], n[2]), new Vector2(n[3], n[4]));
                break;
            case "key":
                Input.setMousePosition(new Vector3(n[2], n[3], 0f));
                Input.setKeyDown(words[1]);
                break;
            case "wait":
                frames(n[1]);
                return;
            default:
                Console.Error.WriteLine("unknown line: " + line);
                return;
            }
            // Long enough for the gesture's tap delay to pass.
            frames(0.5f);
        }

        private static void touch(Vector2 position, int tapCount, float hold)
        {
            setTouch(position, TouchPhase.Began, tapCount);
            if (hold > 0f)
            {
                Input.setTouches(new Touch { position = position, phase = TouchPhase.Stationary, tapCount = tapCount });
                frames(hold);
            }
            setTouch(position, TouchPhase.Ended, tapCount);
            Input.setTouches();
            frames(frameTime);
        }

        private static void drag(Vector2 from, Vector2 to)
        {
            setTouch(from, TouchPhase.Began, 1);
            for (int step = 1; step <= 10; step++)
                setTouch(from + (to - from) * (step / 10f), TouchPhase.Moved, 1);
            setTouch(to, TouchPhase.Ended, 1);
            Input.setTouches();
            frames(frameTime);
        }

        private static void setTouch(Vector2 position, TouchPhase phase, int tapCount)
        {
            Input.setTouches(new Touch { position = position, phase = phase, tapCount = tapCount });
            frames(frameTime);
        }

        public static void frames(float seconds)
        {
            for (int frame = 0; frame < Math.Max(1, (int)Math.Round(seconds / frameTime)); frame++)
                Engine.step(frameTime);
        }
    }
}

/*
 * Drives the example app end to end. Each instance sends Console output into _host and builds the
 * scene. Tests then feed input lines or JSON commands through Program.run and check both scene
 * state (shaders, annotation views, camera, marks) and the result objects the app printed as JSON
 * lines. Fixed screen points hit the wall, the window or nothing, as the class summary lists.
 * received drains the captured lines, so each call sees only messages printed since the previous
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BIMUnityExample;
using SimpleJSON;
using UnityEngine;
using Xunit;

// The engine stand-in's scene, input and time are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BIMUnity.Tests
{
    /// <summary>
    /// The canvas from the start: the example's scene (main camera with TouchCamera looking at the
    /// model's wall, an object with AppDelegate) and its input lines; reads what the hosting app
    /// printed. (512, 384) is on the wall 1002, (698, 384) on the window 1004, (5, 760) on nothing.
    /// </summary>
    public class CanvasTests : IDisposable
    {
        /// <summary>
        /// Keeps the real console writer so Dispose can restore it after the redirect at 209.
        /// </summary>
        private readonly TextWriter _stdout = Console.Out;

        private readonly StringWriter _host = new StringWriter();

        public CanvasTests()
        {
            // Redirecting before makeScene means anything printed while the scene is built is
            // captured as well.
            Console.SetOut(_host);
            Program.makeScene();
        }

        public void Dispose()
        {
            Console.SetOut(_stdout);
        }

        /// <summary>
        /// The results of the messages received since the last call.
        /// </summary>
        private List<JSONNode> received()
        {
            // Each message is one line of JSON, and only its result field is kept.
            // RemoveEmptyEntries drops the empty piece after the final newline. Clearing the
            // builder makes the next call return only newer lines.
            var lines = _host.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            _host.GetStringBuilder().Clear();
            return lines.Select(line => JSONNode.Parse(line)["result"]).ToList();
        }

        private static BIMCanvas canvas
        {
            get { return AppDelegate.instance.GetComponent<BIMCanvas>(); }
        }

        private static bool highLighted(long oid)
        {
            // An object counts as selected when its renderer's material uses
            // Custom/SelectedShader.
            return AppDelegate.instance.renderer.getGameObject(oid).GetComponent<Renderer>().material.shader.name == "Custom/SelectedShader";
        }

        private static BIMMarkAnnotation mark(long index)
        {
            // Returns null when no loaded mark has that index; several tests assert on that null.
            return canvas.annotations.OfType<BIMMarkAnnotation>().FirstOrDefault(annotation => annotation.index == index);
        }

        private static string markJSON(long index, string type, long componentId, Vector3 position, Vector3 camera)
        {
            // Builds one loadMarks entry. bimData is the annotation's Unity-coordinate JSON
            // serialized to text and then wrapped as a JSON string, so it arrives as a quoted
            // string rather than a nested object.
            var annotation = new Annotation(position, new AnnotaionCamera(camera, position));
            return "{\"index\":" + index + ",\"type\":\"" + type + "\",\"componentId\":" + componentId +
                   ",\"bimData\":" + new JSONString(annotation.toJSON(CoordinateType.Unity).ToString()).ToString() + "}";
        }

        [Fact]
        public void tapSelectsLooksAtAndNextTapDeselects()
        {
            // Tapping the window selects it and shows the object annotation. The camera turns to
            // it, so the annotation's position projects to (512, 384) within half a pixel.
            Program.run("tap 698 384");
            Assert.True(highLighted(1004));
            Assert.False(canvas.objectAnnotation.view.hidden);
            var screen = Camera.main.WorldToScreenPoint(canvas.objectAnnotation.annotation.position);
            Assert.Equal(512f, screen.x, 0.5f);
            Assert.Equal(384f, screen.y, 0.5f);

            // A tap on nothing clears the selection and hides the annotation, and a second such
            // tap leaves it hidden. None of these taps prints a message.
            Program.run("tap 5 760");
            Assert.False(highLighted(1004));
            Assert.True(canvas.objectAnnotation.view.hidden);
            Program.run("tap 5 760");
            Assert.True(canvas.objectAnnotation.view.hidden);
            Assert.Empty(received());
        }

        [Fact]
        public void longPressSelectsAndTellsTheHost()
        {
            Program.run("longpress 698 384");
            var result = Assert.Single(received());
            Assert.Equal("longPress", result["event"].Value);
            Assert.Equal("select", result["info"]["operation"].Value);
            Assert.Equal("object", result["info"]["type"].Value);
            Assert.True(highLighted(1004));
        }

        [Fact]
        public void doubleTapZoomsInOneLevel()
        {
            Program.run("doubletap 5 760");
            // The size becomes 2.5 even though the double tap lands on nothing, and exactly one
            // multiTap message is printed.
            Assert.Equal(2.5f, Camera.main.orthographicSize);
            Assert.Equal("multiTap", Assert.Single(received())["event"].Value);
        }

        [Fact]
        public void tapOnObjectButtonSendsSelect()
        {
            Program.run("tap 698 384");
            // After the first tap, the object annotation sits at (512, 384) over the wall, as
            // checked in tapSelectsLooksAtAndNextTapDeselects. The second tap therefore hits that
            // annotation, which sends a select for the window; the wall is not selected, and 1004
            // stays highlighted.
            Program.run("tap 512 384");
            var result = Assert.Single(received());
            Assert.Equal("tap", result["event"].Value);
            Assert.Equal("select", result["info"]["operation"].Value);
            Assert.Equal("object", result["info"]["type"].Value);
            Assert.True(highLighted(1004));
        }

        [Fact]
        public void editingTapAddsNextMarkWithScreenshot()
        {
            // Marks 1 and 3 are loaded, and the editing tap must add index 4, one past the highest
            // index rather than the count plus one.
            Program.run("{\"type\":\"loadMarks\",\"query\":[" + markJSON(1, "space", 0, Vector3.zero, Vector3.back) + "," +
                        markJSON(3, "space", 0, Vector3.zero, Vector3.back) + "]}");
            Program.run("{\"type\":\"changeMarkDisplayMode\",\"query\":\"editing\"}");
            Program.run("tap 512 384");
            // Last() skips the results already printed for loadMarks and changeMarkDisplayMode.
            var result = received().Last();
            Assert.Equal("tap", result["event"].Value);
            Assert.Equal("add", result["info"]["operation"].Value);
            Assert.NotNull(mark(4));
            // The thumbnail is a path to a file that must start with the PNG signature.
            var png = File.ReadAllBytes(result["info"]["thumbnail"].Value);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            var position = new Annotation(JSONNode.Parse(result["info"]["bimData"]), CoordinateType.Unity).position;
            Assert.Equal(-0.1f, position.z, 0.001f);
        }

        [Fact]
        public void marksFromHostDisplaySelectAndTap()
        {
            var window = new Vector3(2.75f, 1.5f, -0.15f);
            // Mark 1 is a space mark with no component. Mark 2 is a component mark on window 1004
            // that stores its own camera position.
            Program.run("{\"type\":\"loadMarks\",\"query\":[" + markJSON(1, "space", 0, new Vector3(2f, 2f, -0.2f), new Vector3(0f, 1.5f, -10f)) + "," +
                        markJSON(2, "component", 1004, window, new Vector3(2.75f, 1.5f, -6f)) + "]}");
            Program.run("{\"type\":\"displayMarkAnnotations\",\"query\":true}");
            Assert.False(mark(1).view.hidden);

            Program.run("{\"type\":\"selectMark\",\"query\":2}");
            // Index 2 because loadMarks and displayMarkAnnotations printed the first two results.
            // Selecting a component mark highlights its component and moves the camera to the
            // mark's stored camera position.
            var results = received();
            Assert.Equal("invocation", results[2]["event"].Value);
            Assert.Equal(2, results[2]["info"]["source"]["index"].AsInt);
            Assert.True(highLighted(1004));
            Assert.Equal(new Vector3(2.75f, 1.5f, -6f), Camera.main.transform.position);

            var screen = Camera.main.WorldToScreenPoint(mark(1).annotation.position);
            // The tap is 44 px right of mark 1's projected anchor and still picks mark 1. It
            // switches to focus mode, highlights that mark and clears the window selection.
            Program.run("tap " + (screen.x + 44f) + " " + screen.y);
            var result = Assert.Single(received());
            Assert.Equal("tap", result["event"].Value);
            Assert.Equal(1, result["info"]["source"]["index"].AsInt);
            Assert.Equal(BIMCanvas.MarksDisplayMode.focus, canvas.marksDisplayMode);
            Assert.Equal(AnnotationView.DisplayStatus.highLighted, mark(1).view.status);
            Assert.False(highLighted(1004));

            Program.run("{\"type\":\"displayMarkAnnotations\",\"query\":false}");
            Assert.True(mark(1).view.hidden);
        }

        [Fact]
        public void cancelEditingDropsNewMarkAndClearDropsAll()
        {
            Program.run("{\"type\":\"loadMarks\",\"query\":[" + markJSON(1, "space", 0, Vector3.zero, Vector3.back) + "]}");
            Program.run("{\"type\":\"changeMarkDisplayMode\",\"query\":\"editing\"}");
            Program.run("tap 512 384");
            // cancelEditing removes the mark added while editing (index 2), keeps the loaded mark
            // 1 and returns to normal mode.
            Program.run("{\"type\":\"cancelEditing\"}");
            Assert.Null(mark(2));
            Assert.NotNull(mark(1));
            Assert.Equal(BIMCanvas.MarksDisplayMode.normal, canvas.marksDisplayMode);

            Program.run("{\"type\":\"clear\"}");
            // clear removes every mark annotation, including loaded ones.
            Assert.Empty(canvas.annotations.OfType<BIMMarkAnnotation>());
        }

        [Fact]
        public void loadMarksWithoutArrayFailsAndKeepsMarks()
        {
            Program.run("{\"type\":\"loadMarks\",\"query\":[" + markJSON(1, "space", 0, Vector3.zero, Vector3.back) + "]}");
            // Discards the first load's message so that only the failing command's result is
            // checked.
            received();
            // Without a query array, the command answers status false with this error text, and
            // the earlier mark survives.
            Program.run("{\"type\":\"loadMarks\"}");
            var result = Assert.Single(received());
            Assert.False(result["status"].AsBool);
            Assert.Equal("BIMCanvas: json error", result["error"].Value);
            Assert.NotNull(mark(1));
        }

        [Fact]
        public void lockScreenSilencesTapsAndButtons()
        {
            // The window is selected before locking, so the test can show that later taps neither
            // print messages nor clear the selection.
            Program.run("tap 698 384");
            Program.run("{\"type\":\"lockScreen\",\"query\":true}");
            Assert.True(Assert.Single(received())["status"].AsBool);
            Program.run("tap 512 384");
            Program.run("tap 5 760");
            Assert.Empty(received());
            Assert.True(highLighted(1004));
        }

        [Fact]
        public void spaceTapsAtThePointer()
        {
            // A space key press acts as a tap at the given pointer position, here selecting the
            // window.
            Program.run("key space 698 384");
            Assert.True(highLighted(1004));
        }
    }
}

/*
 * Models annotations and marks and their JSON form. An Annotation holds a point and an
 * AnnotaionCamera (position, target, up), and both write themselves as objects of three-number
 * arrays. Every vector passes through Annotation.writeVector or readVector, which apply
 * BIMCoordinate.convertVector3 only when the coordinate is BIM. BIMMarkAnnotation wraps an
 * Annotation with its index, kind, linked component and thumbnail, plus an AnnotationView holding
 * display state and one texture per display status. A mark built from JSON keeps its source node
 * and parses its annotation from the bimData string, while a mark built in code has no source
 * node.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// 坐标系：Unity原样输出，BIM经BIMCoordinate.convertVector3转换
    /// </summary>
    public enum CoordinateType
    {
        Unity,
        BIM
    }

    /// <summary>
    /// 标注基类：对象标注与Mark标注
    /// </summary>
    public abstract class BIMAnnotation
    {
    }

    /// <summary>
    /// 标注相机
    /// </summary>
    public class AnnotaionCamera
    {
        /// <summary>
        /// BIMCamera.lookAt copies this into the scene camera's position and turns the camera
        /// toward target, with up as the roll reference.
        /// </summary>
        public Vector3 position;

        public Vector3 target;

        public Vector3 up;

        /// <summary>
        /// Defaults up to the world up, so a view made this way has no roll.
        /// </summary>
        public AnnotaionCamera(Vector3 position, Vector3 target) : this(position, target, Vector3.up)
        {
        }

        public AnnotaionCamera(Vector3 position, Vector3 target, Vector3 up)
        {
            this.position = position;
            this.target = target;
            this.up = up;
        }

        /// <summary>
        /// Reads the position, target and up keys that toJSON writes; up is read like the other two
        /// and is not defaulted here as it is in the two-vector constructor.
        /// </summary>
        public AnnotaionCamera(JSONNode json, CoordinateType coordinate)
            : this(Annotation.readVector(json["position"], coordinate), Annotation.readVector(json["target"], coordinate), Annotation.readVector(json["up"], coordinate))
        {
        }

        public JSONNode toJSON(CoordinateType coordinate)
        {
            JSONObject json = new JSONObject();
            json.Add("position", Annotation.writeVector(position, coordinate));
            json.Add("target", Annotation.writeVector(target, coordinate));
            json.Add("up", Annotation.writeVector(up, coordinate));
            return json;
        }
    }

    /// <summary>
    /// 标注数据：位置与相机
    /// </summary>
    public class Annotation
    {
        public Vector3 position;

        public AnnotaionCamera camera;

        public Annotation(Vector3 position, AnnotaionCamera camera)
        {
            this.position = position;
            this.camera = camera;
        }

        /// <summary>
        /// The camera sits in a nested camera object and is read with the same coordinate as the
        /// position.
        /// </summary>
        public Annotation(JSONNode json, CoordinateType coordinate)
            : this(readVector(json["position"], coordinate), new AnnotaionCamera(json["camera"], coordinate))
        {
        }

        public JSONNode toJSON(CoordinateType coordinate)
        {
            JSONObject json = new JSONObject();
            json.Add("position", writeVector(position, coordinate));
            json.Add("camera", camera.toJSON(coordinate));
            return json;
        }

        /// <summary>
        /// A vector is written as [x, y, z]; BIM swaps y and z, and reading swaps them back.
        /// </summary>
        internal static JSONNode writeVector(Vector3 vec, CoordinateType coordinate)
        {
            // vec is a copy of the caller's struct, so converting it here leaves the caller's
            // vector unchanged.
            if (coordinate == CoordinateType.BIM)
                vec = BIMCoordinate.convertVector3(vec);
            JSONArray json = new JSONArray();
            json.Add(vec.x);
            json.Add(vec.y);
            json.Add(vec.z);
            return json;
        }

        internal static Vector3 readVector(JSONNode json, CoordinateType coordinate)
        {
            var vec = new Vector3(json[0].AsFloat, json[1].AsFloat, json[2].AsFloat);
            // Applies the same convertVector3 call that writeVector uses, not a separate inverse.
            return coordinate == CoordinateType.BIM ? BIMCoordinate.convertVector3(vec) : vec;
        }
    }

    /// <summary>
    /// 标注视图
    /// </summary>
    public class AnnotationView
    {
        public enum DisplayStatus
        {
            normal,
            highLighted
        }

        public bool hidden;

        public DisplayStatus status = DisplayStatus.normal;

        /// <summary>
        /// Holds one texture per DisplayStatus, and status picks which one applies; setImage
        /// replaces an earlier entry for that status rather than adding a second.
        /// </summary>
        public readonly Dictionary<DisplayStatus, Texture2D> images = new Dictionary<DisplayStatus, Texture2D>();

        public Font font;

        public FontStyle fontStyle = FontStyle.Bold;

        public Color fontColor = Color.white;

        public Vector2 screenPosition;

        public AnnotationView(bool hidden)
        {
            this.hidden = hidden;
        }

        public void setImage(DisplayStatus status, Texture2D image)
        {
            images[status] = image;
        }
    }

    /// <summary>
    /// Mark标注：带序号的标志
    /// </summary>
    public class BIMMarkAnnotation : BIMAnnotation
    {
        public enum MarkType
        {
            /// <summary>
            /// 空间位置，点击添加的Mark
            /// </summary>
            space,

            /// <summary>
            /// 关联构件，componentId为构件oid
            /// </summary>
            component
        }

        /// <summary>
        /// Both textures are static, so they are loaded once and shared by all marks; setImages
        /// puts these same two textures into each mark's view.
        /// </summary>
        private static readonly Texture2D normalImage = Resources.Load<Texture2D>("mark_normal");

        private static readonly Texture2D highLightedImage = Resources.Load<Texture2D>("mark_highlighted");

        public Annotation annotation { get; set; }

        /// <summary>
        /// Marks start hidden.
        /// </summary>
        public AnnotationView view = new AnnotationView(true);

        public long index;

        public MarkType type = MarkType.space;

        /// <summary>
        /// 0 means no linked component.
        /// </summary>
        public long componentId;

        public FileURL thumbnail;

        /// <summary>
        /// The source node of a loaded mark; null for a new one.
        /// </summary>
        public JSONNode json;

        public CoordinateType coordinate;

        /// <summary>
        /// Reads what an added mark reports: index, type, componentId, thumbnail and the annotation
        /// as the bimData text. componentId and thumbnail may be left out.
        /// </summary>
        public BIMMarkAnnotation(JSONNode json, CoordinateType coordinate)
        {
            this.json = json;
            this.coordinate = coordinate;
            index = json["index"].AsLong;
            // Enum.Parse is case-sensitive and throws for a name other than space or component, so
            // no mark is created.
            type = (MarkType)Enum.Parse(typeof(MarkType), json["type"]);
            componentId = json["componentId"] != null ? json["componentId"].AsLong : 0;
            thumbnail = new FileURL(json["thumbnail"] != null ? json["thumbnail"].Value : string.Empty);
            // bimData holds the annotation as a JSON string, not a nested object, so it is parsed
            // a second time before Annotation reads it, e.g. "bimData":
            // "{\"position\":[1,2,3],\"camera\":{...}}".
            annotation = new Annotation(JSONNode.Parse(json["bimData"]), coordinate);
            setImages();
        }

        /// <summary>
        /// Leaves json null, type as space and componentId as 0.
        /// </summary>
        public BIMMarkAnnotation(Annotation annotation, long index, CoordinateType coordinate, FileURL thumbnail)
        {
            this.annotation = annotation;
            this.index = index;
            this.coordinate = coordinate;
            this.thumbnail = thumbnail;
            setImages();
        }

        /// <summary>
        /// Both constructors end here, so every mark's view has an image for each status.
        /// </summary>
        private void setImages()
        {
            view.setImage(AnnotationView.DisplayStatus.normal, normalImage);
            view.setImage(AnnotationView.DisplayStatus.highLighted, highLightedImage);
        }
    }
}

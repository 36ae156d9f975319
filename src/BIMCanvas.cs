/*
 * Draws and manages the on-screen annotations over a BIM model: a single object annotation for the
 * tapped scene object, and a list of numbered mark annotations. Gesture and keyboard events from
 * AppDelegate are routed by the current MarksDisplayMode. In normal mode a tap selects or
 * deselects a scene object; in editing mode a tap adds a mark; in focus mode taps on the scene are
 * ignored. OnGUI draws every visible annotation as a button every GUI pass. Each selection, tap or
 * addition is reported by starting the "unityAnnotationEvent" coroutine on Outlets with a JSON
 * payload built by wrapOutletJSON.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SimpleJSON;
using UnityEngine;

namespace BIMUnity
{
    /// <summary>
    /// 标注画布，用于添加标注，浏览标注
    /// 
    /// </summary>
    public class BIMCanvas : MonoBehaviour
    {
        /// <summary>
        /// 标志的显示模式
        /// </summary>
        public enum MarksDisplayMode
        {
            /// <summary>
            /// 默认模式，用于观看或交互BIM模型，标注视图不显示Mark，只显示Model
            /// </summary>
            normal,

            /// <summary>
            /// 浏览Mark模式，用于浏览Mark，显示Mark标志标注，不可交互选中模型
            /// </summary>
            focus,

            /// <summary>
            /// 编辑Mark模式，用于添加新的Mark，显示Mark标注，可点击添加新Mark，不可选中模型
            /// </summary>
            editing
        };

        public BIMAnnotation[] annotations
        {
            // Returns a new array, so callers cannot add or remove entries in the internal list.
            get { return _annotations.ToArray(); }
        }
        
        /// <summary>
        /// Holds the object annotation, added first by initObjectAnnotation, followed by any mark
        /// annotations. clearMarks removes only the marks.
        /// </summary>
        private readonly List<BIMAnnotation> _annotations = new List<BIMAnnotation>();

        private BIMObjectAnnotation _objectAnnotation;

        /// <summary>
        /// Set to false in Start and never changed here, so showMarks always reads false.
        /// </summary>
        private bool _showMarks;

        private void Start()
        {
            // Subscribes in Start and unsubscribes in OnDestroy, so a destroyed canvas gets no more
            // gesture events.
            AppDelegate.instance.gesture.touchTapEvent += touchTapped;
            AppDelegate.instance.gesture.touchLongPressEvent += touchPressed;
            AppDelegate.instance.gesture.keyboardEvent += keyboardDown;

            // Set before initObjectAnnotation, so the canvas starts in normal mode with only the
            // object annotation in the list.
            marksDisplayMode = MarksDisplayMode.normal;
            _showMarks = false;
            //init objectAnnotation
            initObjectAnnotation();
        }

        private void OnDestroy()
        {
            AppDelegate.instance.gesture.touchTapEvent -= touchTapped;
            AppDelegate.instance.gesture.touchLongPressEvent -= touchPressed;
            AppDelegate.instance.gesture.keyboardEvent -= keyboardDown;
        }

        private void OnGUI()
        {
            // OnGUI can run more than once per frame, so buttons and labels are rebuilt on every
            // pass from the current annotation state.
            foreach (var annotation in _annotations)
            {
                //objectAnnotation
                var objectAnnotation = annotation as BIMObjectAnnotation;
                if (objectAnnotation != null && !objectAnnotation.view.hidden)
                {
                    // WorldToScreenPoint measures y from the bottom of the screen, while GUI rects
                    // measure y from the top, hence Screen.height - y below.
                    Vector3 screenPoint = Camera.main.WorldToScreenPoint(objectAnnotation.annotation.position);
                    if (objectAnnotation.view.images.ContainsKey(AnnotationView.DisplayStatus.normal))
                    {
                        // This is a 70x70 box centered on the projected point;
                        // checkObjectAnnotationEvent tests taps against the same box.
                        Rect rect = new Rect(screenPoint.x - 35, Screen.height - screenPoint.y - 35, 70, 70);
                        GUIContent gca = new GUIContent(objectAnnotation.view.images[AnnotationView.DisplayStatus.normal]);
                        if (GUI.Button(rect,gca,GUIStyle.none))
                        {
                            //silence
                            if (Outlets.instance.lockScreen())
                                continue;
                            
                            // Clears any highlighted mark before reporting the object selection,
                            // so the payload's mode reflects a state with no mark selected.
                            deselectMarks();
                            var model = new OutletModel<OutletEventModel>(new OutletEventModel("tap", rect, wrapOutletJSON(objectAnnotation,"select")));
                            Outlets.instance.StartCoroutine("unityAnnotationEvent", model);
                        }
                    }
                }

                //markAnnotation
                var markAnnotation = annotation as BIMMarkAnnotation;
                if (markAnnotation != null && !markAnnotation.view.hidden)
                {

                    var screenPoint = Camera.main.WorldToScreenPoint(markAnnotation.annotation.position);
                     // A mark is drawn only if its view has an image for its current status;
                     // otherwise neither the button nor its number appears.
                     if (markAnnotation.view.images.ContainsKey(markAnnotation.view.status))
                    {
                        GUIContent gca = new GUIContent(markAnnotation.view.images[markAnnotation.view.status]);
                        // The 88x88 box starts at the projected x and is centered vertically on
                        // it, so the icon sits to the right of the point. checkMarkAnnotationEvent
                        // uses the same box.
                        Rect rect = new Rect(screenPoint.x, Screen.height - screenPoint.y - 44, 88, 88);
                        if (GUI.Button(rect, gca, GUIStyle.none))
                        {
                            //silence
                            if (Outlets.instance.lockScreen()) continue;
                            
                            // Switching to focus first clears earlier selections and sets mode, so
                            // wrapOutletJSON below reports "focus".
                            changeMarkDisplayMode(MarksDisplayMode.focus);
                            selectMark(markAnnotation);
                            
                            var model = new OutletModel<OutletEventModel>(new OutletEventModel("tap", rect, wrapOutletJSON(_selectedMark,"select")));
                            Outlets.instance.StartCoroutine("unityAnnotationEvent", model);
                        }
                        GUIStyle style = new GUIStyle(GUI.skin.label);
                        style.font = markAnnotation.view.font;
                        style.fontStyle = markAnnotation.view.fontStyle;
                        // Shifts two-digit numbers left so they stay centered in the icon: for
                        // index 9 the offset x is 35, for index 10 it is 25.
                        style.contentOffset = new Vector2((markAnnotation.index>9 ? 25 : 35) ,10);

                        // This writes alpha into the view's stored font color: the selected mark's
                        // number is opaque and all others are drawn at half opacity.
                        markAnnotation.view.fontColor.a = markAnnotation.view.status == AnnotationView.DisplayStatus.highLighted
                                ? 1
                                : 0.5f;
                        style.normal.textColor = markAnnotation.view.fontColor;
                        GUI.Label(rect, markAnnotation.index.ToString("D"), style);
                    }
                }
            }
        }

       //判断事件是否在ObjectAnnotation上发生
         private static bool checkObjectAnnotationEvent(BIMObjectAnnotation obj, Vector2 targetPoint)
         {
             if (obj != null && !obj.view.hidden)
             {
                 var screenPosition = Camera.main.WorldToScreenPoint(obj.annotation.position);
                 // targetPoint must be in GUI coordinates (y from the top), matching the 70x70 box
                 // drawn in OnGUI.
                 var startPoint = new Vector2(screenPosition.x - 35, Screen.height - screenPosition.y - 35);
                 var endPoint = new Vector2(screenPosition.x + 35, Screen.height - screenPosition.y + 35);
                 if (startPoint.x <= targetPoint.x && targetPoint.x <= endPoint.x && startPoint.y <= targetPoint.y && targetPoint.y <= endPoint.y)
                     return true;
             }
             return false;
          }

          //判断事件是否在BIMMarkAnnotation上发生
        private static bool checkMarkAnnotationEvent(BIMMarkAnnotation mark, Vector2 targetPoint)
        {
            // A null argument returns false, so callers can pass the result of an "as" cast
            // directly.
            if (mark != null && !mark.view.hidden)
            {
                var screenPosition = Camera.main.WorldToScreenPoint(mark.annotation.position);
                var startPoint = new Vector2(screenPosition.x, Screen.height - screenPosition.y - 44);
                var endPoint = new Vector2(screenPosition.x + 88, Screen.height - screenPosition.y + 44);
                if (startPoint.x <= targetPoint.x && targetPoint.x <= endPoint.x && startPoint.y <= targetPoint.y && targetPoint.y <= endPoint.y)
                    return true;
            }
            return false;
        }

        public void clear()
        {
            // Clears the object selection and removes every mark, but keeps the object annotation
            // itself in the list.
            deselectObject();
            clearMarks();
        }

        /// <summary>
        /// 空间标注
        /// </summary>
        public BIMObjectAnnotation objectAnnotation
        {
            get { return _objectAnnotation; }
        }

        /// <summary>
        /// 初始化空间标注
        /// </summary>
        private void initObjectAnnotation()
        {
            _objectAnnotation = new BIMObjectAnnotation();
            // Adding it to the list is what makes OnGUI draw it and lets touchTappedPosition test
            // taps against it.
            _annotations.Add(_objectAnnotation);
        }

        /// <summary>
        /// 选中场景对象
        /// </summary>
        /// <param name="position"></param>
        /// <param name="screenPosition"></param>
        /// <param name="obj"></param>
        private void selectObject(Vector3 position, Vector2 screenPosition, GameObject obj)
        {
            // The camera record stores the current camera position aimed at the hit point, so
            // lookAt turns the view toward the selected spot.
            _objectAnnotation.annotation = new Annotation(position, new AnnotaionCamera(Camera.main.transform.position, position));
            _objectAnnotation.view.screenPosition = screenPosition;
            _objectAnnotation.view.hidden = false;
            _objectAnnotation.selectedObject = obj;
            // The selected object needs a BIMGameProperty component; deselectObject later unloads
            // the same highlight.
            _objectAnnotation.selectedObject.GetComponent<BIMGameProperty>().loadHighLightedMaterial();
            AppDelegate.instance.camera.lookAt(_objectAnnotation.annotation.camera);
        }

        /// <summary>
        /// 选中场景对象
        /// </summary>
        private void selectObject()
        {
            // Re-aims the camera using the camera record stored by the last object selection.
            AppDelegate.instance.camera.lookAt(_objectAnnotation.annotation.camera);
        }

        /// <summary>
        /// 取消选中场景对象
        /// </summary>
        private void deselectObject()
        {
            // The view's hidden flag doubles as the "something selected" flag; selectedObject is
            // non-null whenever the view is visible.
            if (!_objectAnnotation.view.hidden)
            {
                _objectAnnotation.view.hidden = true;
                _objectAnnotation.selectedObject.GetComponent<BIMGameProperty>().unloadHighLightedMaterial();
                _objectAnnotation.selectedObject = null;
            }
        }

        public MarksDisplayMode marksDisplayMode { get; private set; }

        public bool showMarks
        {
            get { return _showMarks; }
        }

        /// <summary>
        /// 加载标志列表
        /// </summary>
        /// <param name="jsons"></param>
        public void loadMarks(JSONArray jsons)
        {
            // Rejects null or non-array input before any existing marks are removed, so a bad call
            // leaves the current marks unchanged.
            if (jsons == null || !jsons.IsArray)
            {
                throw new System.Exception("BIMCanvas: json error");
            }
            //Clear
            clearMarks();
            //Load
            foreach (JSONNode jsonNode in jsons)
            {
                // Each JSON node becomes one mark in Unity coordinates, added in array order after
                // the object annotation.
                var markAnnotation = new BIMMarkAnnotation(jsonNode, CoordinateType.Unity);
                _annotations.Add(markAnnotation);
            }
        }

        /// <summary>
        /// 标志在显示页面话入
        /// </summary>
        /// <param name="display"></param>
        public void displayMarkAnnotations(bool display)
        {
            // Affects marks only; the object annotation's visibility is controlled by select and
            // deselect.
            foreach (var annotation in _annotations)
            {
                var markAnnotation = annotation as BIMMarkAnnotation;
                if (markAnnotation != null)
                    markAnnotation.view.hidden = !display;
            }
        }

        /// <summary>
        /// 清除Mark标注列表
        /// </summary>
        private void clearMarks()
        {
            // Iterates over a copy because removing from a List while enumerating it throws
            // InvalidOperationException.
            foreach (var annotation in _annotations.ToArray())
            {
                if (annotation is BIMMarkAnnotation)
                    _annotations.Remove(annotation);
            }
        }

        /// <summary>
        /// 取消Mark标注的编辑
        /// </summary>
        public void cancelEditing()
        {
            // The editing mark is removed only if it is still in the list. changeMarkDisplayMode
            // then clears any remaining selection if the mode actually changes.
            if (_annotations.Contains(_editingMark))
            {
                _annotations.Remove(_editingMark);
                _editingMark = null;
            }
            changeMarkDisplayMode(MarksDisplayMode.normal);
        }

        /// <summary>
        /// 更改模式是并进入相应浏览器
        /// </summary>
        /// <param name="mode"></param>
        public void changeMarkDisplayMode(MarksDisplayMode mode)
        {
            // Selections are cleared only on a real mode change, so repeating the current mode
            // keeps them. Entering editing also hides every existing mark.
            if (mode != marksDisplayMode)
            {
                deselectObject();
                deselectMarks();
                if (mode == MarksDisplayMode.editing)
                {
                    displayMarkAnnotations(false);
                }
            }
            marksDisplayMode = mode;
        }

        private BIMMarkAnnotation _selectedMark;

        private BIMMarkAnnotation _editingMark;

        /// <summary>
        /// 取消选中Mark
        /// </summary>
        private void deselectMarks()
        {
            // A component mark also highlights its scene object, so deselecting looks the object
            // up by componentId and restores its material. An id of 0 is skipped.
            if (_selectedMark != null)
            {
                _selectedMark.view.status = AnnotationView.DisplayStatus.normal;
                if (_selectedMark.type == BIMMarkAnnotation.MarkType.component && _selectedMark.componentId != 0)
                {
                    var obj = AppDelegate.instance.renderer.getGameObject(_selectedMark.componentId);
                    if (obj != null)
                    {
                        obj.GetComponent<BIMGameProperty>().unloadHighLightedMaterial();
                    }
                }
                _selectedMark = null;
            }
            if (_editingMark != null)
            {
                // The mark being edited is left in the list; only its highlight and the reference
                // to it are dropped.
                _editingMark.view.status = AnnotationView.DisplayStatus.normal;
                _editingMark = null;
            }
        }

        /// <summary>
        /// 选中Mark
        /// </summary>
        /// <param name="index"></param>
        public void selectMark(long index)
        {
            // Switching to focus happens before the lookup, so the mode changes even if no mark
            // has this index.
            changeMarkDisplayMode(MarksDisplayMode.focus);
            foreach (var annotation in _annotations)
            {
                var markAnnotation = annotation as BIMMarkAnnotation;
                if (markAnnotation != null && markAnnotation.index == index)
                {
                    selectMark(markAnnotation);
                    Vector3 screenPoint = Camera.main.WorldToScreenPoint(markAnnotation.annotation.position);
                    Rect rect = new Rect(screenPoint.x, Screen.height - screenPoint.y - 44, 88, 88);
                    // Reported as "invocation" rather than "tap" because the selection came from a
                    // call, not a touch; only the first mark with a matching index is used.
                    var model = new OutletModel<OutletEventModel>(new OutletEventModel("invocation", rect, wrapOutletJSON(annotation,"select")));
                    Outlets.instance.StartCoroutine("unityAnnotationEvent", model);
                    break;
                }
            }
        }

        /// <summary>
        /// 选中Mark
        /// </summary>
        /// <param name="mark"></param>
        private void selectMark(BIMMarkAnnotation mark)
        {
            if (mark == null)
                return;

            // Clearing first restores the previous mark's status and component highlight before
            // the new one is applied.
            deselectMarks();
            _selectedMark = mark;
            _selectedMark.view.status = AnnotationView.DisplayStatus.highLighted;
            if (mark.type == BIMMarkAnnotation.MarkType.component && mark.componentId != 0)
            {
                var obj = AppDelegate.instance.renderer.getGameObject(mark.componentId);
                //JUDGE obj是否为空
                if (obj != null)
                {
                    obj.GetComponent<BIMGameProperty>().loadHighLightedMaterial();
                }
            }
            AppDelegate.instance.camera.lookAt(mark.annotation.camera);
        }

        /// <summary>
        /// 添加Mark
        /// </summary>
        /// <param name="position"></param>
        /// <param name="screenPosition"></param>
        private void addMark(Vector3 position, Vector2 screenPosition)
        {
            //截屏
            var mURL = new FileURL(16);
            mURL.appendFileExtension("png");
            // The stored camera is at the current camera position, aimed at the point 100 units
            // along the ray through the screen center, with up along world Y.
            var annotation = new Annotation(position, new AnnotaionCamera(Camera.main.transform.position, Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2, Screen.height / 2, 0)).GetPoint(100), Vector3.up));
            // The new mark takes the next free index from getLastIndex and records the screenshot
            // file as its thumbnail.
            _editingMark = new BIMMarkAnnotation(annotation, getLastIndex(), CoordinateType.Unity, mURL);
            _editingMark.view.hidden = false;
            _editingMark.view.status = AnnotationView.DisplayStatus.highLighted;
            _annotations.Add(_editingMark);
            // The screenshot is taken at the end of the current frame, so the file is written
            // after this method returns.
            StartCoroutine(screenShot(new Rect(0f, 0f, Screen.width, Screen.height), mURL));
            var rect = new Rect(screenPosition.x, Screen.height - screenPosition.y - 44, 88, 88);
            var model = new OutletModel<OutletEventModel>(new OutletEventModel("tap", rect, wrapOutletJSON(_editingMark,"add")));
            Outlets.instance.StartCoroutine("unityAnnotationEvent", model);
        }

        #region 辅助方法

        /// <summary>
        /// Returns one more than the largest mark index. With marks 1, 3 and 7 it returns 8; with
        /// no marks it returns 1.
        /// </summary>
        private long getLastIndex()
        {
            long index = 0;
            foreach (var annotation in _annotations)
            {
                var markAnnotation = annotation as BIMMarkAnnotation;
                if (markAnnotation != null)
                    index = System.Math.Max(index, markAnnotation.index);
            }
            return index + 1;
        }

        private static IEnumerator screenShot(Rect mRect, string mFileName)
        {
            // ReadPixels must wait until the frame has finished rendering, or it would read an
            // incomplete frame buffer.
            yield return new WaitForEndOfFrame();

            var mImage = new Texture2D((int) mRect.width, (int) mRect.height, TextureFormat.RGB24, false);
            mImage.ReadPixels(mRect, 0, 0);
            mImage.Apply();
            var mBytes = mImage.EncodeToPNG();
            // The temporary texture is destroyed once encoded, so repeated captures do not keep
            // textures in memory.
            Destroy(mImage);
            File.WriteAllBytes(mFileName, mBytes);
        }

	    private JSONNode wrapOutletJSON(BIMAnnotation anno, string operation)
	    {
	        JSONObject json = new JSONObject();
            // The mode is read when the payload is built, so callers that change mode first report
            // the new mode.
            json.Add("mode",marksDisplayMode.ToString());
            json.Add("operation",operation);

            var objectAnnotation = anno as BIMObjectAnnotation;
            if (objectAnnotation != null)
                json.Add("type", "object");

            var markAnnotation = anno as BIMMarkAnnotation;
            if (markAnnotation != null)
            {
                json.Add("type", "mark");
                // The thumbnail is included only when its path is non-empty. Marks loaded from
                // JSON send their original node as "source"; others send their annotation
                // serialized in their own coordinate type as "bimData".
                if (!string.IsNullOrEmpty(markAnnotation.thumbnail.absoluteString))
                    json.Add("thumbnail",markAnnotation.thumbnail.ToString());
                if (markAnnotation.json != null)
                    json.Add("source",markAnnotation.json);
                else
                    json.Add("bimData", markAnnotation.annotation.toJSON(markAnnotation.coordinate).ToString());
            }
            return json;
        }
	    #endregion

	    #region 触摸、键盘监听

	    private void touchTapped(Touch touch)
	    {
	        // A single tap goes through selection logic; two or more taps zoom in instead.
	        if (touch.tapCount == 1)
                touchTappedPosition(touch.position);
            else
	            touchMultiTapped(touch.position);
	    }

	    private void touchMultiTapped(Vector2 position)
	    {
	        //Zoom In
            AppDelegate.instance.camera.zoomInNextLevel();
	        //Invoke Outlet
            var rect = new Rect(position.x - 20, position.y - 20, 40, 40);
	        var model = new OutletModel<OutletEventModel>(new OutletEventModel("multiTap", rect, new JSONNull()));
	        Outlets.instance.StartCoroutine("unityAnnotationEvent", model);
	    }

	    private void touchTappedPosition(Vector2 position)
	    {
            //silence
            if (Outlets.instance.lockScreen())
	            return;

	        RaycastHit raycastHit;
            bool hit = Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(position.x, position.y, 0)), out raycastHit, float.PositiveInfinity);

            // In editing mode a tap on geometry adds a mark; a tap on empty space does nothing.
            if (marksDisplayMode == MarksDisplayMode.editing)
            {
                if (hit)
                    addMark(raycastHit.point, position);
            }
            else if (marksDisplayMode != MarksDisplayMode.focus)
            {
                if (hit)
                {
                    // Converted to GUI coordinates (y from the top) to match the boxes tested by
                    // checkObjectAnnotationEvent.
                    var pos = new Vector3(position.x, Screen.height - position.y, 0);
                    foreach (var annotation in _annotations)
                    {
                        // A tap on the visible object annotation icon returns without changing
                        // selection; the icon's button in OnGUI handles that click.
                        if (checkObjectAnnotationEvent(annotation as BIMObjectAnnotation, pos)) 
                            return;
                    }
                }
                deselectMarks();
                // Taps toggle: a visible object selection is cleared first, and only the next tap
                // on geometry selects a new object.
                if (!_objectAnnotation.view.hidden)
                    deselectObject();
                else if (hit)
                    selectObject(raycastHit.point, position, raycastHit.transform.gameObject);
                else
                    Debug.Log("BIMCanvas: tapped nothing");
            }
    }

	    private void touchPressed(Touch touch)
	    {
            // Long press selects only in normal mode; in focus or editing it is ignored.
            if (marksDisplayMode != MarksDisplayMode.normal)
	            return;
	        deselectObject();
	        deselectMarks();

	        RaycastHit raycastHit;
	        if (Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(touch.position.x, touch.position.y, 0)), out raycastHit))
	        {
	            selectObject(raycastHit.point, touch.position, raycastHit.transform.gameObject);
                
	            // The reported rect is the 70x70 box around the hit point, the same box OnGUI
	            // draws for the object annotation.
	            Vector3 screenPoint = Camera.main.WorldToScreenPoint(raycastHit.point);
                var rect = new Rect(screenPoint.x - 35, Screen.height - screenPoint.y - 35, 70, 70);
                var model = new OutletModel<OutletEventModel>(new OutletEventModel("longPress", rect, wrapOutletJSON(_objectAnnotation,"select")));
                Outlets.instance.StartCoroutine("unityAnnotationEvent", model);
	        }
	        else 
                Debug.Log("BIMCanvas: longPressed nothing");
	    }

	    private void keyboardDown(string key, Vector3 position)
	    {
	        // Space acts as a single tap at the given position. The Vector3 is converted
	        // implicitly to a Vector2 by dropping z.
	        if (key == "space")
	        {
	            touchTappedPosition(position);
	        }
	    }

	    #endregion
    }
}

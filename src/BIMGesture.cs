/*
 * Recognises gestures frame by frame. Drag, move and zoom fire at once from touch deltas, while
 * taps, long presses and mouse clicks are held back by coroutines so that later input can cancel
 * or reclassify them. State carried between frames lives in _lasts (previous touches), _touchEvent
 * (the one pending single-finger touch) and _clickEvent (the tracked mouse button). The order in
 * Update matters: the real-time touch handler can invalidate the pending touch before
 * handleTouchDelayEvents inspects it in the same frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BIMUnity
{
	/// <summary>
	/// Turns raw Unity input into gesture events. Update runs the touch, mouse and keyboard
	/// handlers every frame.
	/// </summary>
	public class BIMGesture : MonoBehaviour 
	{
		#region delegates & events

		public event TouchTapHandler touchTapEvent;
		public event TouchDragHandler touchDragEvent;
		public event TouchMoveHandler touchMoveEvent;
		public event TouchZoomHandler touchZoomEvent;
		public event TouchLongPressHandler touchLongPressEvent;

		public event MouseClickHandler mouseClickEvent;
		public event MouseDragHandler mouseDragEvent;
		public event MouseScrollWheelHandler mouseScrollWheelEvent;

		public event KeyboardHandler keyboardEvent;

		#endregion

		/// <summary>
		/// A single-finger touch waiting to be classified. duration only grows on frames where the
		/// touch is still Waiting, and invalidate stops it from ever becoming a tap or long press.
		/// </summary>
		private class TouchEvent
		{
			public float duration = 0f;

			public Touch beginTouch;

			public Touch currentTouch;

			public TouchDelayEventStatus status;

			public float marginLevel = 1f;

			public TouchEvent(Touch touch)
			{
				beginTouch = touch;
				status = TouchDelayEventStatus.Waiting;
			}

			public void update(Touch touch)
			{
				currentTouch = touch;
				duration += Time.deltaTime;
			}

			public void invalidate()
			{
				status = TouchDelayEventStatus.Invalidate;
			}
		}

		/// <summary>
		/// Held as a struct in the _clickEvent field, so calls such as update change that field
		/// directly.
		/// </summary>
		private struct ClickEvent
		{
			public float marginLevel;

			public ClickEventType clickType;

			public Vector2 beginPoint;

			public Vector2 currentPoint;
			
			public int count;

			public int index;

			public float distance
			{
				get
				{
					return Vector2.Distance(beginPoint, currentPoint);
				}
			}

			/// <summary>
			/// True once the pointer is more than marginLevel pixels from beginPoint; at level 1, a
			/// point 1.5 pixels away counts as moved.
			/// </summary>
			public bool moved
			{
				get
				{
					return distance > 1f * marginLevel;
				}
			}

			public ClickEvent(float level = 1f)
			{
				marginLevel = level;
				clickType = ClickEventType.Cancel;
				beginPoint = Vector2.zero;
				currentPoint = Vector2.zero;
				count = 0;
				index = 0;
			}

			public void startEvent(Vector2 vec)
			{
				beginPoint = vec;
			}

			public void update(Vector2 vec)
			{
				currentPoint = vec;
			}

			public void endEvent()
			{
				clickType = ClickEventType.Cancel;
				beginPoint = Vector2.zero;
				currentPoint = Vector2.zero;
				count = 0;
				index = 0;
			}
		}

		private enum TouchDelayEventStatus
		{
			Waiting,
			Invalidate
		}

		private enum ClickEventType
		{
			Cancel,
			Click,
			Drag
		}

		#region private members

		/// <summary>
		/// Seconds a pending tap or click waits before it is resolved.
		/// </summary>
		private const float _marginInterval = 0.3f;
		
		/// <summary>
		/// The extra wait while one finger stays down, and also the held time a touch must reach
		/// before it can be reported as a long press.
		/// </summary>
		private const float _longPressInterval = 1.0f;

		/// <summary>
		/// Touches from the last handled frame, used as the "before" state for drag, move and zoom.
		/// </summary>
		private List<Touch> _lasts = new List<Touch>();

		private TouchEvent _touchEvent = null;

		private ClickEvent _clickEvent;

		#endregion

		#region private methods

		private void Start()
		{
			_clickEvent = new ClickEvent(1f);
		}

		private void Update()
		{
			handleTouchRealTimeEvents();

			handleTouchDelayEvents();

			handleMouseEvents();

			handleKeyboardEvents();
		}

		private void resetLasts(Touch[] touches)
		{
			_lasts.Clear();
			_lasts.AddRange(touches);
		}

		private void handleTouchRealTimeEvents()
		{
			if (Input.touchCount == 0)
			{
				if (_lasts.Count > 0)
				{
					_lasts.Clear();
				}
			}
			else if (Input.touchCount == 1)
			{
				// When the finger count changes, _lasts is reseeded from the current touches, so
				// the next drag compares a touch with itself and reports no jump.
				if (_lasts.Count != 1)
				{
					resetLasts(Input.touches);
				}

				// Moving more than 5 pixels from where the touch began cancels any pending tap or
				// long press, however slowly the finger moves.
				if (_touchEvent != null)
				{
					if (Vector2.Distance(_touchEvent.beginTouch.position, Input.touches[0].position) > 5f)
					{
						_touchEvent.invalidate();
					}
				}

				if (touchDragEvent != null)
				{
					touchDragEvent.Invoke(_lasts[0], Input.touches[0]);
				}

				resetLasts(Input.touches);
			}
			else if (Input.touchCount == 2)
			{
				if (_lasts.Count != 2)
				{
					resetLasts(Input.touches);
				}

				// Only the first finger's movement since the reference frame is checked against
				// the 5-pixel limit.
				if (Vector2.Distance(_lasts[0].position, Input.touches[0].position) > 5f)
				{
					if (_touchEvent != null)
					{
						_touchEvent.invalidate();
					}
				}

				Touch touchZero = Input.GetTouch(0);
				Touch touchOne = Input.GetTouch(1);

				if (touchZero.phase == TouchPhase.Moved || touchOne.phase == TouchPhase.Moved)
				{
					float len1 = Vector2.Distance(_lasts[0].position, _lasts[1].position);
					float len2 = Vector2.Distance(touchZero.position, touchOne.position); 

					// If the gap between the fingers changed by less than 5 pixels, the pair is
					// treated as a pan, otherwise as a pinch: a gap going from 100 to 103 is a
					// move, from 100 to 120 a zoom.
					if (Mathf.Abs(len1 - len2) < 5f)
					{
						if (touchMoveEvent != null)
						{
							touchMoveEvent.Invoke(_lasts.ToArray(), Input.touches);
						}
					}
					else
					{
						if (touchZoomEvent != null)
						{
							touchZoomEvent.Invoke(_lasts.ToArray(), Input.touches);
						}
					}

					// Refreshed only on frames where a finger moved, so stationary frames keep the
					// older reference positions.
					resetLasts(Input.touches);
				}
			}
		}

		/// <summary>
		/// On release, a touch still Waiting is kept so that marginTouch can report it as a tap.
		/// Only an invalidated touch, or input with more than one finger, clears it here.
		/// </summary>
		private void handleTouchDelayEvents()
		{
			if (Input.touchCount == 1)
			{
				if (_touchEvent == null)
				{
					_touchEvent = new TouchEvent(Input.GetTouch(0));
				}

				if (_touchEvent.status == TouchDelayEventStatus.Waiting)
				{
					_touchEvent.update(Input.GetTouch(0));
					// Started by name on every Waiting frame, which lets the handlers stop it by
					// name as well.
					StartCoroutine("marginTouch");
				}
			}
			else
			{
				// A second finger turns the touch into a two-finger gesture, so its pending tap
				// or long press is dropped.
				if (_touchEvent != null &&
				    (_touchEvent.status == TouchDelayEventStatus.Invalidate || Input.touchCount > 1))
				{
					_touchEvent = null;
					StopCoroutine("marginTouch");
				}
			}
		}

		/// <summary>
		/// Waits 0.3 s, plus 1 s more if one finger is still down. It then reports a tap or a long
		/// press. A long press invalidates the event rather than clearing it, so it cannot fire
		/// again while the finger stays down.
		/// </summary>
		System.Collections.IEnumerator marginTouch()
		{
			yield return new WaitForSeconds(_marginInterval);

			if (Input.touchCount == 1)
			{
				yield return new WaitForSeconds(_longPressInterval);
			}

			StopCoroutine("marginTouch");

			if (_touchEvent != null && _touchEvent.status != TouchDelayEventStatus.Invalidate)
			{
				// Lifted after 0.2 s gives touchCount 0, which is a tap. Held unmoved until the
				// coroutine checks, with at least 1 s of Waiting time, gives a long press.
				if (Input.touchCount == 0 || _touchEvent.duration < _longPressInterval)
				{
					if (touchTapEvent != null)
					{
						touchTapEvent.Invoke(_touchEvent.currentTouch);
					}

					_touchEvent = null;
				}
				else if (Input.touchCount == 1 && _touchEvent.currentTouch.phase == TouchPhase.Stationary)
				{
					if (touchLongPressEvent != null)
					{
						touchLongPressEvent.Invoke(_touchEvent.currentTouch);
					}

					_touchEvent.invalidate();
				}
			}
		}

		/// <summary>
		/// Scrolling takes priority: on a frame with wheel input, no mouse button is tracked.
		/// </summary>
		private void handleMouseEvents()
		{
			Vector2 scrollDelta = Input.mouseScrollDelta;

			if (scrollDelta != Vector2.zero)
			{
				if (mouseScrollWheelEvent != null)
				{
					// Negated, so scrolling up (positive y) yields a negative value, scaled by
					// marginLevel.
					mouseScrollWheelEvent.Invoke(-scrollDelta.y * _clickEvent.marginLevel);
				}
			}
			else
			{
				_clickEvent.update(Input.mousePosition);

				// index becomes the lowest-numbered button active this frame. With no button
				// active, it keeps its previous value.
				if (Input.GetMouseButtonDown(0) || 
				    Input.GetMouseButtonUp(0) ||
				    Input.GetMouseButton(0))
				{
					_clickEvent.index = 0;
				}
				else if (Input.GetMouseButtonDown(1) || 
				         Input.GetMouseButtonUp(1) ||
				         Input.GetMouseButton(1))
				{
					_clickEvent.index = 1;
				}
				else if (Input.GetMouseButtonDown(2) || 
				         Input.GetMouseButtonUp(2) ||
				         Input.GetMouseButton(2))
				{
					_clickEvent.index = 2;
				}

				if (Input.GetMouseButtonDown(_clickEvent.index))
				{
					_clickEvent.beginPoint = Input.mousePosition;
				}
				else if (Input.GetMouseButtonUp(_clickEvent.index))
				{
					_clickEvent.currentPoint = Input.mousePosition;

					if (_clickEvent.clickType != ClickEventType.Drag)
					{
						_clickEvent.clickType = ClickEventType.Click;
						++_clickEvent.count;
					}
				}
				else if (Input.GetMouseButton(_clickEvent.index))
				{
					// The distance uses currentPoint, which is refreshed every frame above. Once
					// it passes marginLevel, the press becomes a drag that the release will not
					// turn into a click. Drag deltas are the Mouse X/Y axes multiplied by 10.
					if (_clickEvent.distance > 1f * _clickEvent.marginLevel)
					{
						_clickEvent.clickType = ClickEventType.Drag;

						if (mouseDragEvent != null)
						{
							mouseDragEvent.Invoke(new Vector2(Input.GetAxis("Mouse X") * 10f * _clickEvent.marginLevel, 
							                                  Input.GetAxis("Mouse Y") * 10f * _clickEvent.marginLevel));
						}
					}
				}

				// Any pending click or drag starts marginClick, which resolves it after
				// _marginInterval.
				if (_clickEvent.clickType != ClickEventType.Cancel)
				{
					StartCoroutine("marginClick");
				}
			}
		}

		/// <summary>
		/// After the delay, reports a click with its button, count and release point. It then
		/// resets the tracker, which also clears a drag.
		/// </summary>
		System.Collections.IEnumerator marginClick()
		{
			yield return new WaitForSeconds(_marginInterval);

			StopCoroutine("marginClick");

			if (_clickEvent.clickType == ClickEventType.Click)
			{
				if (mouseClickEvent != null)
				{
					mouseClickEvent.Invoke(_clickEvent.index, _clickEvent.count, _clickEvent.currentPoint);
				}
			}

			_clickEvent.endEvent();
		}

		/// <summary>
		/// Only the space key is reported, together with the mouse position at that moment.
		/// </summary>
		private void handleKeyboardEvents()
		{
			if (Input.GetKeyDown("space"))
			{
				if (keyboardEvent != null)
				{
					keyboardEvent.Invoke("space", Input.mousePosition);
				}
			}
		}

		#endregion
	}
}

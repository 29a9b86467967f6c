using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace SolvoZo.Goldfish.Client._3D
{
    /// <summary>
    /// Trackball camera controller for 3D Viewports in WPF.
    /// </summary>
    public class Trackball
    {
        /// <summary>
        /// Trackball mouse control mode.
        /// </summary>
        public enum MouseControlMode
        {
            /// <summary>
            /// Rotate.
            /// </summary>
            Rotate,
            
            /// <summary>
            /// Pan.
            /// </summary>
            Pan,

            /// <summary>
            /// Off.
            /// </summary>
            Off
        }

        /// <summary>
        /// Event source to attach the handlers to.
        /// </summary>
        private FrameworkElement _eventSource;

        /// <summary>
        /// Previous mouse position.
        /// </summary>
        private Point _previousPosition2D;

        /// <summary>
        /// Previous position on trackball.
        /// </summary>
        private Vector3D _previousPosition3D = new Vector3D(0, 0, 1);

        /// <summary>
        /// Transform for scale
        /// </summary>
        private ScaleTransform3D _scale = new ScaleTransform3D();

        /// <summary>
        /// Transform for rotation
        /// </summary>
        private AxisAngleRotation3D _rotation = new AxisAngleRotation3D();

        /// <summary>
        /// original scale for transforms.
        /// </summary>
        private ScaleTransform3D original_scale = new ScaleTransform3D();

        /// <summary>
        /// original rotation for transforms.
        /// </summary>
        private AxisAngleRotation3D original_rotation = new AxisAngleRotation3D();

        /// <summary>
        /// Transform for translation
        /// </summary>
        private TranslateTransform3D _translate = new TranslateTransform3D();

        /// <summary>
        /// Camera mouse control.
        /// </summary>
        private MouseControlMode mouse;

		/// <summary>
        /// Transform group
        /// </summary>
        private Transform3DGroup _transform;

        /// <summary>
        /// Construct Trackball with default zoom and rotation.
        /// </summary>
        public Trackball()
            : this(null, null)
        {
        }

        /// <summary>
        /// Construct Trackball with set zoom and rotation.
        /// </summary>
        public Trackball(ScaleTransform3D scale, AxisAngleRotation3D rotation)
        {
            // The supplied transforms are kept, not copied, so callers holding them see every
            // later rotation and zoom; the clones fix the values that Reset returns to.
            if (scale != null)
            {
                _scale = scale;
                original_scale = scale.Clone();
            }

            if (rotation != null)
            {
                _rotation = rotation;
                original_rotation = rotation.Clone();
            }

            // Children apply in order: scale first, then rotation, then translation, so panning
            // moves the already rotated model in world space.
            _transform = new Transform3DGroup();
            _transform.Children.Add(_scale);
            _transform.Children.Add(new RotateTransform3D(_rotation));
            _transform.Children.Add(_translate);
        }

        /// <summary>
        /// Get or sets the mouse control behavior.
        /// </summary>
        public MouseControlMode MouseControl
        {
            get
            {
                return mouse;
            }
            set
            {
                mouse = value;
            }
        }

        /// <summary>
        /// Gets the transform.
        /// </summary>
        public Transform3D Transform
        {
            get
            {
                return _transform;
            }
        }

        /// <summary>
        /// Gets the transform for rotation.
        /// </summary>
        public AxisAngleRotation3D Rotation
        {
            get
            {
                return _rotation;
            }
        }


        /// <summary>
        /// Gets or sets the event source.
        /// </summary>
        public FrameworkElement EventSource
        {
            get
            {
                return _eventSource;
            }
            set
            {
                // Detach old event handlers.
                if (_eventSource != null)
                {
                    _eventSource.MouseDown -= OnMouseDown;
                    _eventSource.MouseUp -= OnMouseUp;
                    _eventSource.MouseMove -= OnMouseMove;
                    _eventSource.MouseWheel -= OnMouseWheel;
                }

                // Assigning null throws on the next line, because handlers are attached without a
                // null check.
                _eventSource = value;

                // Attach new event handlers.
                _eventSource.MouseDown += OnMouseDown;
                _eventSource.MouseUp += OnMouseUp;
                _eventSource.MouseMove += OnMouseMove;
                _eventSource.MouseWheel += OnMouseWheel;
            }
        }

        /// <summary>
        /// Handle the mouse down event.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // check for disabled values
            if (MouseControl == MouseControlMode.Off || (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right))
            {
                return;
            }

            // Capturing the element keeps move events arriving while the drag leaves its bounds,
            // so the drag is not lost at the edge.
            Mouse.Capture(EventSource, CaptureMode.Element);
            _previousPosition2D = e.GetPosition(EventSource);
            // The trackball start point is taken from the press, so the first Track call rotates
            // from where the button went down.
            _previousPosition3D = ProjectToTrackball(EventSource.ActualWidth, EventSource.ActualHeight, _previousPosition2D);
            EventSource.Cursor = Cursors.None;
        }

        /// <summary>
        /// Handle the mouse up event.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // check for disabled values
            if (MouseControl == MouseControlMode.Off || (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right))
            {
                return;
            }

            // Both left and right releases end capture, matching the buttons accepted in
            // OnMouseDown.
            Mouse.Capture(EventSource, CaptureMode.None);
            EventSource.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Handle the mouse move event.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // check for disabled values
            if (MouseControl == MouseControlMode.Off)
            {
                return;
            }

            Point currentPosition = e.GetPosition(EventSource);

            // perform chosen action

            // left mouse 
            if (MouseControl == MouseControlMode.Rotate && e.LeftButton == MouseButtonState.Pressed)
            {
                // Left drag rotates only in Rotate mode; in Pan mode the left button pans, and in
                // Rotate mode the right button pans.
                Track(currentPosition);
            }
            else if ((MouseControl == MouseControlMode.Pan && e.LeftButton == MouseButtonState.Pressed) || (MouseControl == MouseControlMode.Rotate && e.RightButton == MouseButtonState.Pressed))
            {
                Pan(currentPosition);
            }

            // Updated on every move, even without a button, so Pan measures only the step since
            // the last event.
            _previousPosition2D = currentPosition;
        }

        /// <summary>
        /// Handle the mouse wheel event. This is used for zooming.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zoom ignores MouseControl, so the wheel still zooms when the mode is Off.
            Zoom(e.Delta);
        }

        /// <summary>
        /// Rotate the camera.
        /// </summary>
        private void Track(Point currentPosition)
        {
            // Calculate new position on trackball
            Vector3D currentPosition3D = ProjectToTrackball(EventSource.ActualWidth, EventSource.ActualHeight, currentPosition);

            // Get the axis to rotate around the cross product of the previous and current position
            Vector3D axis = Vector3D.CrossProduct(_previousPosition3D, currentPosition3D);

            // Get the angle between the previous and current position
            double angle = Vector3D.AngleBetween(_previousPosition3D, currentPosition3D);

            // Verify for non-zero vector
            if (axis == new Vector3D(0, 0, 0))
            {
                // A zero cross product means no movement or parallel points; a quaternion with a
                // zero axis would be invalid, so nothing rotates.
                return;
            }

            // Get the rotation in quaternion form around the axis by the angle
            Quaternion delta = new Quaternion(axis, -angle);

            // Get the current orientation from the RotateTransform3D
            Quaternion current = new Quaternion(_rotation.Axis, _rotation.Angle);

            // Compose the delta with the previous orientation
            current *= delta;

            // Write the new orientation back to the RotateTransform3D
            _rotation.Axis = current.Axis;
            // Quaternion.Axis and Angle give the combined rotation; Angle is in degrees, the unit
            // AxisAngleRotation3D expects.
            _rotation.Angle = current.Angle;

            // Update position
            _previousPosition3D = currentPosition3D;
        }

        /// <summary>
        /// Pan the camera
        /// </summary>
        private void Pan(Point currentPosition)
        {
            //start with current and revert to previous to get new position
            Quaternion presses = new Quaternion((this._previousPosition2D.X - currentPosition.X) / Math.Max(50 - _scale.ScaleX, 5), (currentPosition.Y - this._previousPosition2D.Y) / Math.Max(50 - _scale.ScaleY, 5), 0, 0);
            // The screen step is turned by the current rotation (q * p * q̄) so dragging follows
            // the view instead of the model's axes.
            Quaternion current = new Quaternion(_rotation.Axis, _rotation.Angle);
            Quaternion currentConjugate = current; currentConjugate.Conjugate();

            // Divisor example: at ScaleX 40 a 10 pixel drag moves 10/10 = 1 unit; from scale 45 up
            // the divisor stays at 5.
            presses = current * presses * currentConjugate;
            _translate.OffsetX += presses.X;
            _translate.OffsetY += presses.Y;
            _translate.OffsetZ += presses.Z;
        }

        /// <summary>
        /// Project to the trackball.
        /// </summary>
        private Vector3D ProjectToTrackball(double width, double height, Point point)
        {
            // find point of trackball
            double x = point.X / (width / 2);
            // Maps the element to [-1, 1] on both axes with y pointing up; a zero width or height
            // yields infinity or NaN.
            double y = point.Y / (height / 2);
            x -= 1;
            y = 1 - y;

            // verify within trackball boundaries
            double z2 = 1 - x * x - y * y;           
            // Points outside the unit circle get z = 0, so they lie on the rim and rotation there
            // turns about the view axis.
            double z = z2 > 0 ? Math.Sqrt(z2) : 0;

            return new Vector3D(x, y, z);
        }

        /// <summary>
        /// Zoom the camera.
        /// </summary>
        private void Zoom(double delta)
        {
            // calculate scale factor
            double scaleFactor = Math.Exp(-delta / 1000);

            // multiply by scaling factor
            _scale.ScaleX = _scale.ScaleX * scaleFactor;
            // One wheel notch of 120 gives exp(-0.12) ≈ 0.887, shrinking the scale about 11%;
            // scrolling the other way grows it by the inverse.
            _scale.ScaleY = _scale.ScaleY * scaleFactor;
            _scale.ScaleZ = _scale.ScaleZ * scaleFactor;

            // Clamp values
            if (_scale.ScaleX > 50 || _scale.ScaleY > 50 || _scale.ScaleZ > 50)
            {
                // If any axis leaves [4, 50] all three are set to the bound, so unequal axis
                // scales are lost on clamping.
                _scale.ScaleX = 50;
                _scale.ScaleY = 50;
                _scale.ScaleZ = 50;
            }
            else if (_scale.ScaleX < 4 || _scale.ScaleY < 4 || _scale.ScaleZ < 4)
            {
                _scale.ScaleX = 4;
                _scale.ScaleY = 4;
                _scale.ScaleZ = 4;
            }
        }

        /// <summary>
        /// Set this camera's transforms to the provided values.
        /// </summary>
        /// <param name="scale">Scale</param>
        /// <param name="rotation">Rotation</param>
        internal void Set(ScaleTransform3D scale, AxisAngleRotation3D rotation)
        {
            // Values are copied into the existing transforms so the group built in the constructor
            // stays bound to them.
            _scale.ScaleX = scale.ScaleX;
            _scale.ScaleY = scale.ScaleY;
            _scale.ScaleZ = scale.ScaleZ;

            original_scale = _scale.Clone();

            _rotation.Axis = rotation.Axis;
            _rotation.Angle = rotation.Angle;

            original_rotation = _rotation.Clone();

            _translate.OffsetX = 0;
            _translate.OffsetY = 0;
            _translate.OffsetZ = 0;

            // Resets the trackball point to the sphere's front so the next drag does not rotate
            // relative to a stale position.
            _previousPosition3D = new Vector3D(0, 0, 1);
        }

        /// <summary>
        /// Reset this camera's transforms to original values.
        /// </summary>
        internal void Reset()
        {
            _rotation.Axis = original_rotation.Axis;
            _rotation.Angle = original_rotation.Angle;

            _scale.ScaleX = original_scale.ScaleX;
            _scale.ScaleY = original_scale.ScaleY;
            _scale.ScaleZ = original_scale.ScaleZ;

            _translate.OffsetX = 0;
            _translate.OffsetY = 0;
            _translate.OffsetZ = 0;

            _previousPosition3D = new Vector3D(0, 0, 1);
        }

        /// <summary>
        /// Set this camera's transforms to the top view.
        /// </summary>
		internal void TopView()
        {
            // 120 degrees about the (1,1,1) diagonal, negated, cyclically permutes the axes; the
            // axis does not need to be a unit vector.
            _rotation.Axis = new Vector3D(-.5, -.5, -.5);
            _rotation.Angle = 120;

            _scale.ScaleX = original_scale.ScaleX;
            _scale.ScaleY = original_scale.ScaleY;
            _scale.ScaleZ = original_scale.ScaleZ;

            _translate.OffsetX = 0;
            _translate.OffsetY = 0;
            _translate.OffsetZ = 0;

            _previousPosition3D = new Vector3D(0, 0, 1);
        }

		/// <summary>
        /// Set this camera's transforms to the front view.
        /// </summary>
        internal void FrontView()
        {
            _rotation.Axis = new Vector3D(0, -1, 0);
            _rotation.Angle = 90;

            _scale.ScaleX = original_scale.ScaleX;
            _scale.ScaleY = original_scale.ScaleY;
            _scale.ScaleZ = original_scale.ScaleZ;

            _translate.OffsetX = 0;
            _translate.OffsetY = 0;
            _translate.OffsetZ = 0;

            _previousPosition3D = new Vector3D(0, 0, 1);
        }

		/// <summary>
        /// Set this camera's transforms to the end view.
        /// </summary>
		internal void EndView()
        {
            _rotation.Axis = new Vector3D(0, -1, 0);
            _rotation.Angle = 180;

            _scale.ScaleX = original_scale.ScaleX;
            _scale.ScaleY = original_scale.ScaleY;
            _scale.ScaleZ = original_scale.ScaleZ;

            _translate.OffsetX = 0;
            _translate.OffsetY = 0;
            _translate.OffsetZ = 0;

            _previousPosition3D = new Vector3D(0, 0, 1);
        }
    }
}

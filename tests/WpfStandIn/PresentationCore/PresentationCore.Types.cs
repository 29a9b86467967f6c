// Generated type shells of the WPF assembly PresentationCore: names and base types only, so that the program's
// assemblies load under Mono in tests. Members the tests reach are in the hand-written files beside this one.
namespace System.Windows
{
    public partial class Clipboard { }
    public partial class ContentElement : global::System.Windows.DependencyObject { }
    public partial class DataFormats { }
    public partial class DataObject { }
    public partial struct DpiScale { }
    public enum DragAction : int { }
    public partial class DragDrop { }
    public enum DragDropEffects : int { }
    public enum DragDropKeyStates : int { }
    public partial class DragEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void DragEventHandler(object sender, global::System.Windows.DragEventArgs e);
    public partial struct Duration { }
    public partial class EventManager { }
    public enum FlowDirection : int { }
    public partial struct FontWeight { }
    public partial class FontWeights { }
    public partial class GiveFeedbackEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void GiveFeedbackEventHandler(object sender, global::System.Windows.GiveFeedbackEventArgs e);
    public partial interface IDataObject { }
    public partial interface IInputElement { }
    public partial class PresentationSource : global::System.Windows.Threading.DispatcherObject { }
    public partial class QueryContinueDragEventArgs : global::System.Windows.RoutedEventArgs { }
    public delegate void QueryContinueDragEventHandler(object sender, global::System.Windows.QueryContinueDragEventArgs e);
    public partial class RoutedEvent { }
    public partial class RoutedEventArgs : global::System.EventArgs { }
    public delegate void RoutedEventHandler(object sender, global::System.Windows.RoutedEventArgs e);
    public enum RoutingStrategy : int { }
    public enum SizeToContent : int { }
    public enum TextAlignment : int { }
    public partial class TextDecoration : global::System.Windows.Media.Animation.Animatable { }
    public partial class TextDecorationCollection : global::System.Windows.Media.Animation.Animatable { }
    public enum TextDecorationLocation : int { }
    public enum TextDecorationUnit : int { }
    public enum TextWrapping : int { }
    public partial class UIElement : global::System.Windows.Media.Visual { }
    public partial class UIPropertyMetadata : global::System.Windows.PropertyMetadata { }
    public enum Visibility : byte { }
}
namespace System.Windows.Documents
{
    public partial class ContentPosition { }
}
namespace System.Windows.Input
{
    public partial class CanExecuteRoutedEventArgs : global::System.Windows.RoutedEventArgs { }
    public enum CaptureMode : int { }
    public partial class CommandManager { }
    public partial class Cursor { }
    public partial class Cursors { }
    public partial class InputDevice : global::System.Windows.Threading.DispatcherObject { }
    public partial class InputEventArgs : global::System.Windows.RoutedEventArgs { }
    public partial class Keyboard { }
    public partial class KeyboardDevice : global::System.Windows.Input.InputDevice { }
    public partial class KeyboardEventArgs : global::System.Windows.Input.InputEventArgs { }
    public partial class KeyboardFocusChangedEventArgs : global::System.Windows.Input.KeyboardEventArgs { }
    public delegate void KeyboardFocusChangedEventHandler(object sender, global::System.Windows.Input.KeyboardFocusChangedEventArgs e);
    public partial class KeyEventArgs : global::System.Windows.Input.KeyboardEventArgs { }
    public delegate void KeyEventHandler(object sender, global::System.Windows.Input.KeyEventArgs e);
    public partial class Mouse { }
    public enum MouseButton : int { }
    public partial class MouseButtonEventArgs : global::System.Windows.Input.MouseEventArgs { }
    public delegate void MouseButtonEventHandler(object sender, global::System.Windows.Input.MouseButtonEventArgs e);
    public enum MouseButtonState : int { }
    public partial class MouseDevice : global::System.Windows.Input.InputDevice { }
    public partial class MouseEventArgs : global::System.Windows.Input.InputEventArgs { }
    public delegate void MouseEventHandler(object sender, global::System.Windows.Input.MouseEventArgs e);
    public partial class MouseWheelEventArgs : global::System.Windows.Input.MouseEventArgs { }
    public delegate void MouseWheelEventHandler(object sender, global::System.Windows.Input.MouseWheelEventArgs e);
}
namespace System.Windows.Interop
{
    public partial class HwndSource : global::System.Windows.PresentationSource { }
    public partial class HwndTarget : global::System.Windows.Media.CompositionTarget { }
    public partial class Imaging { }
}
namespace System.Windows.Markup
{
    public partial class XmlLanguage { }
}
namespace System.Windows.Media.Animation
{
    public partial class Animatable : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial class AnimationTimeline : global::System.Windows.Media.Animation.Timeline { }
    public partial class ColorAnimation : global::System.Windows.Media.Animation.ColorAnimationBase { }
    public partial class ColorAnimationBase : global::System.Windows.Media.Animation.AnimationTimeline { }
    public partial class DoubleAnimation : global::System.Windows.Media.Animation.DoubleAnimationBase { }
    public partial class DoubleAnimationBase : global::System.Windows.Media.Animation.AnimationTimeline { }
    public partial class DoubleAnimationUsingKeyFrames : global::System.Windows.Media.Animation.DoubleAnimationBase { }
    public partial class DoubleKeyFrame : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial class DoubleKeyFrameCollection : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial struct KeyTime { }
    public partial class ParallelTimeline : global::System.Windows.Media.Animation.TimelineGroup { }
    public partial struct RepeatBehavior { }
    public partial class SplineDoubleKeyFrame : global::System.Windows.Media.Animation.DoubleKeyFrame { }
    public partial class Timeline : global::System.Windows.Media.Animation.Animatable { }
    public partial class TimelineCollection : global::System.Windows.Media.Animation.Animatable { }
    public partial class TimelineGroup : global::System.Windows.Media.Animation.Timeline { }
}
namespace System.Windows.Media
{
    public partial class Brush : global::System.Windows.Media.Animation.Animatable { }
    public partial class Brushes { }
    public enum BrushMappingMode : int { }
    public partial struct Color { }
    public partial class Colors { }
    public partial class CompositionTarget : global::System.Windows.Threading.DispatcherObject { }
    public partial class DoubleCollection : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial class Drawing : global::System.Windows.Media.Animation.Animatable { }
    public partial class DrawingContext : global::System.Windows.Threading.DispatcherObject { }
    public partial class DrawingGroup : global::System.Windows.Media.Drawing { }
    public partial class DrawingImage : global::System.Windows.Media.ImageSource { }
    public partial class FormattedText { }
    public partial class GeneralTransform : global::System.Windows.Media.Animation.Animatable { }
    public partial class GeneralTransformCollection : global::System.Windows.Media.Animation.Animatable { }
    public partial class GeneralTransformGroup : global::System.Windows.Media.GeneralTransform { }
    public partial class Geometry : global::System.Windows.Media.Animation.Animatable { }
    public partial class GradientBrush : global::System.Windows.Media.Brush { }
    public partial class GradientStop : global::System.Windows.Media.Animation.Animatable { }
    public partial class GradientStopCollection : global::System.Windows.Media.Animation.Animatable { }
    public enum HitTestFilterBehavior : int { }
    public delegate global::System.Windows.Media.HitTestFilterBehavior HitTestFilterCallback(global::System.Windows.DependencyObject potentialHitTestTarget);
    public partial class HitTestParameters { }
    public partial class HitTestResult { }
    public enum HitTestResultBehavior : int { }
    public delegate global::System.Windows.Media.HitTestResultBehavior HitTestResultCallback(global::System.Windows.Media.HitTestResult result);
    public partial class ImageBrush : global::System.Windows.Media.TileBrush { }
    public partial class ImageSource : global::System.Windows.Media.Animation.Animatable { }
    public partial class Int32Collection : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial class LinearGradientBrush : global::System.Windows.Media.GradientBrush { }
    public partial class PathGeometry : global::System.Windows.Media.Geometry { }
    public partial class Pen : global::System.Windows.Media.Animation.Animatable { }
    public partial struct PixelFormat { }
    public partial class PixelFormats { }
    public partial class PointCollection : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial class PointHitTestParameters : global::System.Windows.Media.HitTestParameters { }
    public partial class RotateTransform : global::System.Windows.Media.Transform { }
    public partial class SolidColorBrush : global::System.Windows.Media.Brush { }
    public enum Stretch : int { }
    public partial class TileBrush : global::System.Windows.Media.Brush { }
    public partial class Transform : global::System.Windows.Media.GeneralTransform { }
    public partial class TranslateTransform : global::System.Windows.Media.Transform { }
    public partial class Typeface { }
    public partial class Visual : global::System.Windows.DependencyObject { }
    public partial class VisualTreeHelper { }
}
namespace System.Windows.Media.Effects
{
    public partial class DropShadowEffect : global::System.Windows.Media.Effects.Effect { }
    public partial class Effect : global::System.Windows.Media.Animation.Animatable { }
}
namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption : int { }
    public partial class BitmapEncoder : global::System.Windows.Threading.DispatcherObject { }
    public partial class BitmapFrame : global::System.Windows.Media.Imaging.BitmapSource { }
    public partial class BitmapImage : global::System.Windows.Media.Imaging.BitmapSource { }
    public partial class BitmapPalette : global::System.Windows.Threading.DispatcherObject { }
    public partial class BitmapSizeOptions { }
    public partial class BitmapSource : global::System.Windows.Media.ImageSource { }
    public partial class BmpBitmapEncoder : global::System.Windows.Media.Imaging.BitmapEncoder { }
    public partial class GifBitmapEncoder : global::System.Windows.Media.Imaging.BitmapEncoder { }
    public partial class JpegBitmapEncoder : global::System.Windows.Media.Imaging.BitmapEncoder { }
    public partial class PngBitmapEncoder : global::System.Windows.Media.Imaging.BitmapEncoder { }
    public partial class RenderTargetBitmap : global::System.Windows.Media.Imaging.BitmapSource { }
    public partial class TiffBitmapEncoder : global::System.Windows.Media.Imaging.BitmapEncoder { }
    public partial class WriteableBitmap : global::System.Windows.Media.Imaging.BitmapSource { }
}
namespace System.Windows.Media.Media3D
{
    public partial class AffineTransform3D : global::System.Windows.Media.Media3D.Transform3D { }
    public partial class AmbientLight : global::System.Windows.Media.Media3D.Light { }
    public partial class AxisAngleRotation3D : global::System.Windows.Media.Media3D.Rotation3D { }
    public partial class Camera : global::System.Windows.Media.Animation.Animatable { }
    public partial class DiffuseMaterial : global::System.Windows.Media.Media3D.Material { }
    public partial class DirectionalLight : global::System.Windows.Media.Media3D.Light { }
    public partial class GeneralTransform3D : global::System.Windows.Media.Animation.Animatable { }
    public partial class Geometry3D : global::System.Windows.Media.Animation.Animatable { }
    public partial class GeometryModel3D : global::System.Windows.Media.Media3D.Model3D { }
    public partial class Light : global::System.Windows.Media.Media3D.Model3D { }
    public partial class Material : global::System.Windows.Media.Animation.Animatable { }
    public partial class MeshGeometry3D : global::System.Windows.Media.Media3D.Geometry3D { }
    public partial class Model3D : global::System.Windows.Media.Animation.Animatable { }
    public partial class Model3DCollection : global::System.Windows.Media.Animation.Animatable { }
    public partial class Model3DGroup : global::System.Windows.Media.Media3D.Model3D { }
    public partial class ModelVisual3D : global::System.Windows.Media.Media3D.Visual3D { }
    public partial class PerspectiveCamera : global::System.Windows.Media.Media3D.ProjectionCamera { }
    public partial struct Point3D { }
    public partial class Point3DCollection : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial class ProjectionCamera : global::System.Windows.Media.Media3D.Camera { }
    public partial struct Quaternion { }
    public partial class RayHitTestResult : global::System.Windows.Media.HitTestResult { }
    public partial class RayMeshGeometry3DHitTestResult : global::System.Windows.Media.Media3D.RayHitTestResult { }
    public partial class RotateTransform3D : global::System.Windows.Media.Media3D.AffineTransform3D { }
    public partial class Rotation3D : global::System.Windows.Media.Animation.Animatable { }
    public partial class ScaleTransform3D : global::System.Windows.Media.Media3D.AffineTransform3D { }
    public partial class Transform3D : global::System.Windows.Media.Media3D.GeneralTransform3D { }
    public partial class Transform3DCollection : global::System.Windows.Media.Animation.Animatable { }
    public partial class Transform3DGroup : global::System.Windows.Media.Media3D.Transform3D { }
    public partial class TranslateTransform3D : global::System.Windows.Media.Media3D.AffineTransform3D { }
    public partial struct Vector3D { }
    public partial class Vector3DCollection : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    public partial class Visual3D : global::System.Windows.DependencyObject { }
    public partial class Visual3DCollection { }
}

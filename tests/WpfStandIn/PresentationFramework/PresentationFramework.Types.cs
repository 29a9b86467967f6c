// Generated type shells of the WPF assembly PresentationFramework: names and base types only, so that the program's
// assemblies load under Mono in tests. Members the tests reach are in the hand-written files beside this one.
namespace Microsoft.Win32
{
    public partial class CommonDialog { }
    public partial class FileDialog : global::Microsoft.Win32.CommonDialog { }
    public partial class OpenFileDialog : global::Microsoft.Win32.FileDialog { }
    public partial class SaveFileDialog : global::Microsoft.Win32.FileDialog { }
}
namespace System.Windows
{
    public partial class Application : global::System.Windows.Threading.DispatcherObject { }
    public partial struct CornerRadius { }
    public partial class DataTemplate : global::System.Windows.FrameworkTemplate { }
    public partial class ExitEventArgs : global::System.EventArgs { }
    /// <summary>
    /// The program's handlers are built against this exact parameter list, so changing it breaks
    /// their binding.
    /// </summary>
    public delegate void ExitEventHandler(object sender, global::System.Windows.ExitEventArgs e);
    public partial class FrameworkContentElement : global::System.Windows.ContentElement { }
    public partial class FrameworkElement : global::System.Windows.UIElement { }
    public partial class FrameworkElementFactory { }
    public partial class FrameworkPropertyMetadata : global::System.Windows.UIPropertyMetadata { }
    /// <summary>
    /// An enum with no named members still takes any int by cast, and default(T) is 0. ToString
    /// gives the number, so a value of 3 prints "3". Enum.IsDefined is false for every value, and
    /// Enum.GetValues is empty.
    /// </summary>
    public enum FrameworkPropertyMetadataOptions : int { }
    public partial class FrameworkTemplate : global::System.Windows.Threading.DispatcherObject { }
    public partial struct GridLength { }
    /// <summary>
    /// The int base fixes the width the program's code stores and passes, so it must stay int.
    /// </summary>
    public enum GridUnitType : int { }
    /// <summary>
    /// Same width rule as the other enums: keep the int base.
    /// </summary>
    public enum HorizontalAlignment : int { }
    public partial class LogicalTreeHelper { }
    public partial class MessageBox { }
    /// <summary>
    /// MessageBox.Show takes this and ignores it.
    /// </summary>
    public enum MessageBoxButton : int { }
    /// <summary>
    /// Taken and ignored by MessageBox.Show, like the button kind.
    /// </summary>
    public enum MessageBoxImage : int { }
    /// <summary>
    /// Also ignored by MessageBox.Show.
    /// </summary>
    public enum MessageBoxOptions : int { }
    /// <summary>
    /// Show returns the caller's own default of this type, so whatever branch the program takes for
    /// that answer is the one exercised.
    /// </summary>
    public enum MessageBoxResult : int { }
    public partial class PropertyPath { }
    /// <summary>
    /// Any cast int is accepted and kept as given.
    /// </summary>
    public enum ResizeMode : int { }
    public partial class ResourceDictionary { }
    /// <summary>
    /// The ThemeInfoAttribute arguments are stored in metadata as raw values sized by this base
    /// type. A base other than int would misread them when the attribute is built.
    /// </summary>
    public enum ResourceDictionaryLocation : int { }
    public partial class RoutedPropertyChangedEventArgs<T> : global::System.Windows.RoutedEventArgs { }
    /// <summary>
    /// The generic arity of one is part of the type name the program refers to, so it must not
    /// change.
    /// </summary>
    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, global::System.Windows.RoutedPropertyChangedEventArgs<T> e);
    public partial class Setter : global::System.Windows.SetterBase { }
    public partial class SetterBase { }
    public partial class SetterBaseCollection : global::System.Collections.ObjectModel.Collection<global::System.Windows.SetterBase> { }
    public partial class SizeChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    /// <summary>
    /// Handler signature is fixed by the program's subscribers: object sender, then these event
    /// args.
    /// </summary>
    public delegate void SizeChangedEventHandler(object sender, global::System.Windows.SizeChangedEventArgs e);
    public partial class Style : global::System.Windows.Threading.DispatcherObject { }
    public partial class SystemColors { }
    public partial class SystemParameters { }
    public partial class TemplatePartAttribute : global::System.Attribute { }
    public partial class ThemeInfoAttribute : global::System.Attribute { }
    public partial struct Thickness { }
    public partial class TriggerBase : global::System.Windows.DependencyObject { }
    public partial class TriggerCollection : global::System.Collections.ObjectModel.Collection<global::System.Windows.TriggerBase> { }
    /// <summary>
    /// Keep the int base so values cast and passed by the program keep their width.
    /// </summary>
    public enum VerticalAlignment : int { }
    public partial class Window : global::System.Windows.Controls.ContentControl { }
    /// <summary>
    /// The int base is kept here too.
    /// </summary>
    public enum WindowStartupLocation : int { }
    /// <summary>
    /// A window state read back is whatever int was stored, shown as its number.
    /// </summary>
    public enum WindowState : int { }
    /// <summary>
    /// Same rule: keep the int base.
    /// </summary>
    public enum WindowStyle : int { }
}
namespace System.Windows.Controls
{
    public partial class AddingNewItemEventArgs : global::System.EventArgs { }
    public partial class BooleanToVisibilityConverter { }
    public partial class Border : global::System.Windows.Controls.Decorator { }
    public partial class Button : global::System.Windows.Controls.Primitives.ButtonBase { }
    public partial class Calendar : global::System.Windows.Controls.Control { }
    public partial class CalendarBlackoutDatesCollection : global::System.Collections.ObjectModel.ObservableCollection<global::System.Windows.Controls.CalendarDateRange> { }
    public partial class CalendarDateChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    public partial class CalendarDateRange { }
    /// <summary>
    /// Values round-trip unchanged as ints.
    /// </summary>
    public enum CalendarSelectionMode : int { }
    public partial class Canvas : global::System.Windows.Controls.Panel { }
    public partial class CheckBox : global::System.Windows.Controls.Primitives.ToggleButton { }
    public partial class ColumnDefinition : global::System.Windows.Controls.DefinitionBase { }
    public partial class ColumnDefinitionCollection { }
    public partial class ComboBox : global::System.Windows.Controls.Primitives.Selector { }
    public partial class ContentControl : global::System.Windows.Controls.Control { }
    public partial class ContentPresenter : global::System.Windows.FrameworkElement { }
    public partial class ContextMenu : global::System.Windows.Controls.Primitives.MenuBase { }
    public partial class ContextMenuEventArgs : global::System.Windows.RoutedEventArgs { }
    /// <summary>
    /// Parameter list must match the program's handlers exactly.
    /// </summary>
    public delegate void ContextMenuEventHandler(object sender, global::System.Windows.Controls.ContextMenuEventArgs e);
    public partial class Control : global::System.Windows.FrameworkElement { }
    public partial class ControlTemplate : global::System.Windows.FrameworkTemplate { }
    public partial class DataGrid : global::System.Windows.Controls.Primitives.MultiSelector { }
    public partial class DataGridCell : global::System.Windows.Controls.ContentControl { }
    public partial class DataGridCellEditEndingEventArgs : global::System.EventArgs { }
    public partial struct DataGridCellInfo { }
    public partial class DataGridColumn : global::System.Windows.DependencyObject { }
    /// <summary>
    /// No names exist, so any comparison against a named value in the program's code compares raw
    /// ints.
    /// </summary>
    public enum DataGridEditAction : int { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum DataGridEditingUnit : int { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum DataGridHeadersVisibility : int { }
    public partial struct DataGridLength { }
    public partial class DataGridRow : global::System.Windows.Controls.Control { }
    public partial class DataGridRowEditEndingEventArgs : global::System.EventArgs { }
    public partial class DataGridRowEventArgs : global::System.EventArgs { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum DataGridSelectionMode : int { }
    public partial class DataGridTemplateColumn : global::System.Windows.Controls.DataGridColumn { }
    public partial class DataTemplateSelector { }
    public partial class DatePicker : global::System.Windows.Controls.Control { }
    public partial class Decorator : global::System.Windows.FrameworkElement { }
    public partial class DefinitionBase : global::System.Windows.FrameworkContentElement { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum Dock : int { }
    public partial class DockPanel : global::System.Windows.Controls.Panel { }
    public partial class Expander : global::System.Windows.Controls.HeaderedContentControl { }
    public partial class FlowDocumentReader : global::System.Windows.Controls.Control { }
    public partial class FlowDocumentScrollViewer : global::System.Windows.Controls.Control { }
    public partial class Frame : global::System.Windows.Controls.ContentControl { }
    public partial class Grid : global::System.Windows.Controls.Panel { }
    public partial class GridSplitter : global::System.Windows.Controls.Primitives.Thumb { }
    public partial class GridView : global::System.Windows.Controls.ViewBase { }
    public partial class GridViewColumn : global::System.Windows.DependencyObject { }
    public partial class GridViewColumnCollection : global::System.Collections.ObjectModel.ObservableCollection<global::System.Windows.Controls.GridViewColumn> { }
    public partial class GridViewColumnHeader : global::System.Windows.Controls.Primitives.ButtonBase { }
    public partial class GroupBox : global::System.Windows.Controls.HeaderedContentControl { }
    public partial class HeaderedContentControl : global::System.Windows.Controls.ContentControl { }
    public partial class HeaderedItemsControl : global::System.Windows.Controls.ItemsControl { }
    public partial class Image : global::System.Windows.FrameworkElement { }
    public partial class ItemCollection : global::System.Windows.Data.CollectionView { }
    public partial class ItemContainerGenerator { }
    public partial class ItemsControl : global::System.Windows.Controls.Control { }
    public partial class ItemsPanelTemplate : global::System.Windows.FrameworkTemplate { }
    public partial class Label : global::System.Windows.Controls.ContentControl { }
    public partial class ListBox : global::System.Windows.Controls.Primitives.Selector { }
    public partial class ListBoxItem : global::System.Windows.Controls.ContentControl { }
    public partial class ListView : global::System.Windows.Controls.ListBox { }
    public partial class Menu : global::System.Windows.Controls.Primitives.MenuBase { }
    public partial class MenuItem : global::System.Windows.Controls.HeaderedItemsControl { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum Orientation : int { }
    public partial class Page : global::System.Windows.FrameworkElement { }
    public partial class Panel : global::System.Windows.FrameworkElement { }
    public partial class PasswordBox : global::System.Windows.Controls.Control { }
    public partial class ProgressBar : global::System.Windows.Controls.Primitives.RangeBase { }
    public partial class RadioButton : global::System.Windows.Controls.Primitives.ToggleButton { }
    public partial class RowDefinition : global::System.Windows.Controls.DefinitionBase { }
    public partial class RowDefinitionCollection { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum ScrollBarVisibility : int { }
    public partial class ScrollViewer : global::System.Windows.Controls.ContentControl { }
    public partial class SelectedCellsChangedEventArgs : global::System.EventArgs { }
    /// <summary>
    /// Handlers bind by this exact parameter list.
    /// </summary>
    public delegate void SelectedCellsChangedEventHandler(object sender, global::System.Windows.Controls.SelectedCellsChangedEventArgs e);
    public partial class SelectionChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    /// <summary>
    /// Handlers bind by this exact parameter list.
    /// </summary>
    public delegate void SelectionChangedEventHandler(object sender, global::System.Windows.Controls.SelectionChangedEventArgs e);
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum SelectionMode : int { }
    public partial class Separator : global::System.Windows.Controls.Control { }
    public partial class Slider : global::System.Windows.Controls.Primitives.RangeBase { }
    public partial class StackPanel : global::System.Windows.Controls.Panel { }
    public partial class StyleSelector { }
    public partial class TabControl : global::System.Windows.Controls.Primitives.Selector { }
    public partial class TabItem : global::System.Windows.Controls.HeaderedContentControl { }
    public partial class TextBlock : global::System.Windows.FrameworkElement { }
    public partial class TextBox : global::System.Windows.Controls.Primitives.TextBoxBase { }
    public partial class TextChange { }
    public partial class TextChangedEventArgs : global::System.Windows.RoutedEventArgs { }
    /// <summary>
    /// Handlers bind by this exact parameter list.
    /// </summary>
    public delegate void TextChangedEventHandler(object sender, global::System.Windows.Controls.TextChangedEventArgs e);
    public partial class ToolBar : global::System.Windows.Controls.HeaderedItemsControl { }
    public partial class ToolTip : global::System.Windows.Controls.ContentControl { }
    public partial class ToolTipService { }
    public partial class TreeView : global::System.Windows.Controls.ItemsControl { }
    public partial class TreeViewItem : global::System.Windows.Controls.HeaderedItemsControl { }
    public partial class UIElementCollection { }
    public partial class UserControl : global::System.Windows.Controls.ContentControl { }
    public partial class ViewBase : global::System.Windows.DependencyObject { }
    public partial class Viewbox : global::System.Windows.Controls.Decorator { }
    public partial class Viewport3D : global::System.Windows.FrameworkElement { }
    public partial class WebBrowser : global::System.Windows.Interop.ActiveXHost { }
    public partial class WrapPanel : global::System.Windows.Controls.Panel { }
}
namespace System.Windows.Controls.Primitives
{
    public partial class BulletDecorator : global::System.Windows.Controls.Decorator { }
    public partial class ButtonBase : global::System.Windows.Controls.ContentControl { }
    public partial class MenuBase : global::System.Windows.Controls.ItemsControl { }
    public partial class MultiSelector : global::System.Windows.Controls.Primitives.Selector { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum PlacementMode : int { }
    public partial class Popup : global::System.Windows.FrameworkElement { }
    public partial class RangeBase : global::System.Windows.Controls.Control { }
    public partial class ScrollBar : global::System.Windows.Controls.Primitives.RangeBase { }
    public partial class ScrollEventArgs : global::System.Windows.RoutedEventArgs { }
    /// <summary>
    /// Handlers bind by this exact parameter list.
    /// </summary>
    public delegate void ScrollEventHandler(object sender, global::System.Windows.Controls.Primitives.ScrollEventArgs e);
    public partial class Selector : global::System.Windows.Controls.ItemsControl { }
    public partial class StatusBar : global::System.Windows.Controls.ItemsControl { }
    public partial class StatusBarItem : global::System.Windows.Controls.ContentControl { }
    public partial class TabPanel : global::System.Windows.Controls.Panel { }
    public partial class TextBoxBase : global::System.Windows.Controls.Control { }
    public partial class Thumb : global::System.Windows.Controls.Control { }
    public partial class TickBar : global::System.Windows.FrameworkElement { }
    public partial class ToggleButton : global::System.Windows.Controls.Primitives.ButtonBase { }
    public partial class UniformGrid : global::System.Windows.Controls.Panel { }
}
namespace System.Windows.Data
{
    public partial class Binding : global::System.Windows.Data.BindingBase { }
    public partial class BindingBase : global::System.Windows.Markup.MarkupExtension { public override object ProvideValue(global::System.IServiceProvider serviceProvider) { return this; } }
    public partial class BindingExpressionBase : global::System.Windows.Expression { }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum BindingMode : int { }
    public partial class CollectionView : global::System.Windows.Threading.DispatcherObject { }
    public partial interface IValueConverter { }
    public partial class PropertyGroupDescription : global::System.ComponentModel.GroupDescription { public override object GroupNameFromItem(object item, int level, global::System.Globalization.CultureInfo culture) { return null; } }
    public partial class RelativeSource : global::System.Windows.Markup.MarkupExtension { public override object ProvideValue(global::System.IServiceProvider serviceProvider) { return this; } }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum UpdateSourceTrigger : int { }
    public partial class ValueConversionAttribute : global::System.Attribute { }
    public partial class XmlDataProvider : global::System.Windows.Data.DataSourceProvider { }
}
namespace System.Windows.Documents
{
    public partial class Adorner : global::System.Windows.FrameworkElement { }
    public partial class AdornerLayer : global::System.Windows.FrameworkElement { }
    public partial class Block : global::System.Windows.Documents.TextElement { }
    public partial class BlockCollection : global::System.Windows.Documents.TextElementCollection<global::System.Windows.Documents.Block> { }
    public partial class FlowDocument : global::System.Windows.FrameworkContentElement { }
    public partial class Hyperlink : global::System.Windows.Documents.Span { }
    public partial class Inline : global::System.Windows.Documents.TextElement { }
    public partial class InlineCollection : global::System.Windows.Documents.TextElementCollection<global::System.Windows.Documents.Inline> { }
    public partial class Paragraph : global::System.Windows.Documents.Block { }
    public partial class Run : global::System.Windows.Documents.Inline { }
    public partial class Span : global::System.Windows.Documents.Inline { }
    public partial class TextElement : global::System.Windows.FrameworkContentElement { }
    public partial class TextElementCollection<TextElementType> { }
    public partial class TextPointer : global::System.Windows.Documents.ContentPosition { }
    public partial class TextRange { }
}
namespace System.Windows.Interop
{
    public partial class ActiveXHost : global::System.Windows.Interop.HwndHost { }
    public partial class HwndHost : global::System.Windows.FrameworkElement { }
    public partial class WindowInteropHelper { }
}
namespace System.Windows.Markup
{
    public partial interface IStyleConnector { }
}
namespace System.Windows.Media.Animation
{
    public partial class Storyboard : global::System.Windows.Media.Animation.ParallelTimeline { }
}
namespace System.Windows.Navigation
{
    public partial class JournalEntry : global::System.Windows.DependencyObject { }
    /// <summary>
    /// The event args type named here has to be the one declared in this namespace.
    /// </summary>
    public delegate void NavigatedEventHandler(object sender, global::System.Windows.Navigation.NavigationEventArgs e);
    public partial class NavigatingCancelEventArgs : global::System.ComponentModel.CancelEventArgs { }
    /// <summary>
    /// The args type derives from CancelEventArgs, so handlers can still set Cancel.
    /// </summary>
    public delegate void NavigatingCancelEventHandler(object sender, global::System.Windows.Navigation.NavigatingCancelEventArgs e);
    public partial class NavigationEventArgs : global::System.EventArgs { }
    public partial class NavigationFailedEventArgs : global::System.EventArgs { }
    public partial class NavigationService { }
    public partial class PageFunction<T> : global::System.Windows.Navigation.PageFunctionBase { }
    public partial class PageFunctionBase : global::System.Windows.Controls.Page { }
    public partial class RequestNavigateEventArgs : global::System.Windows.RoutedEventArgs { }
    /// <summary>
    /// Handlers bind by this exact parameter list.
    /// </summary>
    public delegate void RequestNavigateEventHandler(object sender, global::System.Windows.Navigation.RequestNavigateEventArgs e);
    public partial class ReturnEventArgs<T> : global::System.EventArgs { }
    /// <summary>
    /// Generic arity of one matches ReturnEventArgs&lt;T&gt;, and both must keep it.
    /// </summary>
    public delegate void ReturnEventHandler<T>(object sender, global::System.Windows.Navigation.ReturnEventArgs<T> e);
}
namespace System.Windows.Shapes
{
    public partial class Ellipse : global::System.Windows.Shapes.Shape { }
    public partial class Line : global::System.Windows.Shapes.Shape { }
    public partial class Path : global::System.Windows.Shapes.Shape { }
    public partial class Polygon : global::System.Windows.Shapes.Shape { }
    public partial class Polyline : global::System.Windows.Shapes.Shape { }
    public partial class Rectangle : global::System.Windows.Shapes.Shape { }
    public partial class Shape : global::System.Windows.FrameworkElement { }
}
namespace System.Windows.Shell
{
    public partial class JumpItem { }
    public partial class JumpList { }
    public partial class JumpTask : global::System.Windows.Shell.JumpItem { }
    public partial class TaskbarItemInfo : global::System.Windows.Freezable { protected override global::System.Windows.Freezable CreateInstanceCore() { return null; } }
    /// <summary>
    /// Keep the int base.
    /// </summary>
    public enum TaskbarItemProgressState : int { }
}

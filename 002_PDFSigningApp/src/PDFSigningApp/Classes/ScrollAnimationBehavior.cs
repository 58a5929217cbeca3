using System.Windows;
using System.Windows.Controls;

namespace PDFSigningApp.Classes
{
  /// <summary>
  /// ScrollViewer.VerticalOffset is read-only; this attached property can be animated and scrolls
  /// its ScrollViewer to the value.
  /// </summary>
  public static class ScrollAnimationBehavior
  {
    public static readonly DependencyProperty VerticalOffsetProperty = DependencyProperty.RegisterAttached(
      "VerticalOffset", typeof(double), typeof(ScrollAnimationBehavior), new UIPropertyMetadata(0.0, (d, e) => (d as ScrollViewer)?.ScrollToVerticalOffset((double)e.NewValue)));

    public static void SetVerticalOffset(FrameworkElement target, double value) => target.SetValue(VerticalOffsetProperty, value);

    public static double GetVerticalOffset(FrameworkElement target) => (double)target.GetValue(VerticalOffsetProperty);
  }
}

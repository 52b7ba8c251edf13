using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalvaFen.Views;

/// <summary>
/// Arranges its children around a bar: the last child is the bar, placed at the vertical
/// centre, while every other child stacks tightly above it. When those children need
/// more than the space above the centre, they start at the top and the bar moves down
/// below them.
/// </summary>
public sealed class DockColumn : Panel {
    public static readonly StyledProperty<double> GapProperty =
        AvaloniaProperty.Register<DockColumn, double>(nameof(Gap), 12);

    static DockColumn() {
        AffectsMeasure<DockColumn>(GapProperty);
    }

    public double Gap {
        get => GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) {
        double width = 0, stacked = 0;
        // Unbounded height so each child reports its natural height.
        var slot = new Size(availableSize.Width, double.PositiveInfinity);

        foreach (var child in Children) {
            child.Measure(slot);
            if (!child.IsVisible) continue;
            width = Math.Max(width, child.DesiredSize.Width);
            // Gap is added only between visible children. Heights 30, 40, 20 with Gap 12 give 114.
            stacked += child.DesiredSize.Height + (stacked > 0 ? Gap : 0);
        }

        return new Size(width, stacked);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        // No children: nothing to arrange.
        if (Children.Count == 0) return finalSize;

        // The last child is always the bar, whether visible or not.
        var footer = Children[^1];

        double stacked = 0;
        for (int i = 0; i < Children.Count - 1; i++) {
            // Each visible child adds a trailing Gap, which leaves one Gap between the last child
            // and the bar. Heights 30 and 40 with Gap 12 give 94.
            if (Children[i].IsVisible) stacked += Children[i].DesiredSize.Height + Gap;
        }

        // Keep the bar at the centre while the stacked children fit above it;
        // once they outgrow that, push the bar down below them.
        double barTop = Math.Max((finalSize.Height - footer.DesiredSize.Height) / 2, stacked);
        // The stack ends exactly where the bar begins. Height 400 with a 40-high bar gives barTop
        // 180, so a stack of 94 starts at 86.
        double top = barTop - stacked;

        for (int i = 0; i < Children.Count - 1; i++) {
            var child = Children[i];
            if (!child.IsVisible) continue;

            child.Arrange(new Rect(0, top, finalSize.Width, child.DesiredSize.Height));
            top += child.DesiredSize.Height + Gap;
        }

        footer.Arrange(new Rect(0, barTop, finalSize.Width, footer.DesiredSize.Height));

        return finalSize;
    }
}

// Stand-in: Silverlight's storyboards (System.Windows.Media.Animation), plain: no timing; Begin sets each animation's end value at once.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows
{
    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal PropertyPath TargetProperty;
        public Duration Duration { get; set; }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    public class Storyboard : Timeline
    {
        public Storyboard() { Children = new List<Timeline>(); }
        public List<Timeline> Children { get; private set; }

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.Target = target; }
        public static void SetTargetProperty(Timeline timeline, PropertyPath path) { timeline.TargetProperty = path; }

        public void Begin()
        {
            // From and Duration are ignored, and child storyboards are skipped, unlike
            // Silverlight, which runs each child timeline from its From value over its Duration.
            foreach (var animation in Children.OfType<DoubleAnimation>())
                if (animation.To.HasValue) animation.Target.GetType().GetProperty(animation.TargetProperty.Path).SetValue(animation.Target, animation.To.Value);
        }
    }
}

// Stand-in for Telerik UI for WPF (not served by the package registry here): the animation and
// calendar settings this project names. They hold values; the stand-in plays no animation.
using System.Windows.Controls;

namespace Telerik.Windows.Controls.Animation
{
    public enum AnimationDirection
    {
        In,
        Out
    }

    public enum SlideMode
    {
        Bottom
    }

    /// <summary>An animation of an element.</summary>
    public class RadAnimation
    {
        public double SpeedRatio { get; set; } = 1;
    }

    /// <summary>Slides an element in or out.</summary>
    public class SlideAnimation : RadAnimation
    {
        public AnimationDirection Direction { get; set; }

        public SlideMode SlideMode { get; set; }

        public Orientation Orientation { get; set; }

        public double PixelsToAnimate { get; set; }
    }
}

namespace Telerik.Windows.Controls.Calendar
{
    /// <summary>What a click in a calendar selects.</summary>
    public enum DateSelectionMode
    {
        Day
    }
}

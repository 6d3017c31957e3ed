/*
 * Shows a busy spinner: the constructor builds a storyboard that turns the SpinnerRotate transform
 * a full circle each second, forever; Show makes the control visible and starts it, and Hide stops
 * it and collapses the control.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SolleTec.Controls
{
    public partial class LoadingModal : UserControl
    {
        private Storyboard spinnerStoryboard;

        public LoadingModal()
        {
            InitializeComponent();
            SetupSpinnerAnimation();
        }

        private void SetupSpinnerAnimation()
        {
            // Registering the name lets SetTargetName resolve the transform when the storyboard
            // begins with this control as its name scope.
            this.RegisterName("SpinnerRotate", SpinnerRotate);
            spinnerStoryboard = new Storyboard();

            var rotateAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = new System.Windows.Duration(TimeSpan.FromSeconds(1)),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };

            Storyboard.SetTargetName(rotateAnimation, "SpinnerRotate");
            Storyboard.SetTargetProperty(rotateAnimation, new System.Windows.PropertyPath(System.Windows.Media.RotateTransform.AngleProperty));
            spinnerStoryboard.Children.Add(rotateAnimation);
        }

        public void Show()
        {
            this.Visibility = System.Windows.Visibility.Visible;
            // Passing true makes the storyboard controllable, which the Stop(this) call in Hide
            // needs.
            spinnerStoryboard.Begin(this, true);
        }

        public void Hide()
        {
            // Stop must name the same containing object that was passed to Begin.
            spinnerStoryboard.Stop(this);
            this.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}

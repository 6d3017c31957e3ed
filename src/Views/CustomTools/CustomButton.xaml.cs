/*
 * Shows a user control whose text swaps between ButtonText and HoverText as the pointer enters and
 * leaves, while a glow element turns by a fixed step with an eased animation. The target angle is
 * kept in a field and accumulated, so each enter adds 45 degrees and each leave takes them back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SolleTec.Views.CustomTools
{
    public partial class CustomButton : UserControl
    {
        /// <summary>
        /// Target of the latest rotation, not the on-screen angle; an enter followed by a leave
        /// returns it to 0.
        /// </summary>
        private double currentAngle = 0;

        public CustomButton()
        {
            InitializeComponent();
            this.MouseEnter += CustomButton_MouseEnter;
            this.MouseLeave += CustomButton_MouseLeave;
        }

        public string ButtonText
        {
            get => (string)GetValue(ButtonTextProperty);
            set => SetValue(ButtonTextProperty, value);
        }

        public string HoverText
        {
            get => (string)GetValue(HoverTextProperty);
            set => SetValue(HoverTextProperty, value);
        }

        /// <summary>
        /// Both texts default to "SCAN", so hovering changes nothing visible until HoverText is
        /// set.
        /// </summary>
        public static readonly DependencyProperty ButtonTextProperty =
            DependencyProperty.Register("ButtonText", typeof(string), typeof(CustomButton), new PropertyMetadata("SCAN"));

        public static readonly DependencyProperty HoverTextProperty =
            DependencyProperty.Register("HoverText", typeof(string), typeof(CustomButton), new PropertyMetadata("SCAN"));

        private void CustomButton_MouseEnter(object sender, MouseEventArgs e)
        {
            AnimateGlowRotation(45); // هر بار 45 درجه بیشتر می‌چرخه
            ButtonContent.Text = HoverText;
        }

        private void CustomButton_MouseLeave(object sender, MouseEventArgs e)
        {
            AnimateGlowRotation(-45); // هر بار 45 درجه به عقب می‌چرخه
            ButtonContent.Text = ButtonText;
        }

        public void AnimateGlowRotation(double delta)
        {
            double fromAngle = currentAngle;
            currentAngle += delta;

            // Runs from the previous target to the new one in 500 ms, e.g. 0 to 45 on enter and 45
            // back to 0 on leave.
            DoubleAnimation rotateAnim = new DoubleAnimation
            {
                From = fromAngle,
                To = currentAngle,
                Duration = System.TimeSpan.FromMilliseconds(500),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            GlowRotate?.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, rotateAnim);
        }
    }
}

/*
 * Keyframe that moves only the Left edge of a Thickness with constant-acceleration motion, leaving
 * Top, Right and Bottom at the base value. Elapsed time is Duration scaled by keyframe progress.
 * Speed size comes from V, direction from the sign of V, and A is added with its own sign. Cloning
 * copies A, V and Duration, so frozen copies keep their motion.
 */
using System;

using System.Windows;
using System.Windows.Media.Animation;


namespace PCPreview {
    // approach of this class will be more close to natural
    // and just handling it as simple motion with friction
    internal class AThicknessKeyFrame : ThicknessKeyFrame {

        private double m_A = 0;
        private double m_V = 0;
        private double m_Duration = 0;

        public AThicknessKeyFrame(Thickness value, KeyTime keyTime) {
            KeyTime = keyTime;
            Value = value;
        }

        public double V {
            get {
                return m_V;
            }

            set {
                m_V = value;
            }
        }

        public double A {
            get {
                return m_A;
            }

            set {
                m_A = value;
            }
        }

        public double Duration {
            get {
                return m_Duration;
            }

            set {
                m_Duration = value;
            }
        }

        protected override Freezable CreateInstanceCore() {
            AThicknessKeyFrame keyFrame = new AThicknessKeyFrame(Value, KeyTime);
            keyFrame.A = A;
            keyFrame.V = V;
            keyFrame.Duration = Duration;
            return keyFrame;
        }

        protected override Thickness InterpolateValueCore(Thickness baseValue,
                                                          double keyFrameProgress) {
            Thickness thickness = new Thickness(baseValue.Left, baseValue.Top,
                    baseValue.Right, baseValue.Bottom);
            // vt + 1/2att
            double t = m_Duration * keyFrameProgress;
            // Example: V = -100, A = -50, Duration = 0.5 and progress 1 give t = 0.5 and sx = 50 -
            // 6.25 = 43.75, which becomes -43.75 after the sign flip, so a negative A slows the
            // motion in either direction.
            double sx = (Math.Abs(m_V) * t) + (0.5 * m_A * t * t);
            if (m_V < 0) sx = -sx;
            thickness.Left += sx;

            return thickness;
        }
    }

}

/*
 * Produces a WPF matrix key frame that turns the incoming base matrix about the point its
 * translation sits at. The angle grows with elapsed time from a starting speed V and an
 * acceleration A over Duration, and the sign of V sets the direction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PCPreview
{
    class RotateMatrixKeyFrame : MatrixKeyFrame
    {
        private double m_A;
        private double m_V;
        private double m_Duration;

        public RotateMatrixKeyFrame(System.Windows.Media.Matrix value, KeyTime keyTime)
        {
            this.KeyTime = keyTime;
            this.Value = value;
        }

        public double V
        {
            get { return m_V; }
            set { m_V = value; }
        }

        public double A
        {
            get { return m_A; }
            set { m_A = value; }
        }

        public double Duration
        {
            get { return m_Duration; }
            set { m_Duration = value; }
        }

        /// <summary>
        /// Freezable cloning creates the copy here, and V, A and Duration are plain fields rather
        /// than dependency properties, so they are copied by hand. Otherwise a cloned or frozen
        /// frame would animate with all three at zero.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            RotateMatrixKeyFrame frame = new RotateMatrixKeyFrame(this.Value, this.KeyTime);

            frame.Duration = this.Duration;
            frame.A = this.A;
            frame.V = this.V;

            return frame;
        }

        protected override Matrix InterpolateValueCore(Matrix baseValue, double keyFrameProgress)
        {
            Matrix matrix = new Matrix();

            // A new Matrix is identity, so appending baseValue yields a working copy of it.
            matrix.Append(baseValue);

            double pX = matrix.OffsetX;
            double pY = matrix.OffsetY;

            // Matrix.Rotate turns about (0,0), so the translation is stripped first and restored
            // afterwards. This makes the spin happen around the base matrix's own offset point
            // instead of the container origin.
            matrix.Translate(-pX, -pY);

            // keyFrameProgress runs 0 to 1 and is scaled into elapsed time in Duration's units.
            double second = keyFrameProgress * m_Duration;

            // Speed magnitude plus half acceleration times time squared, then signed by V. With
            // V=-30, A=10, Duration=2 and progress 0.5, the time is 1 and the offset is 30+5=35,
            // negated to -35 degrees.
            double offset = Math.Abs(m_V) * second + 0.5 * m_A * second * second;

            if (m_V < 0)
                offset = -offset;

            matrix.Rotate(offset);

            matrix.Translate(pX, pY);

            return matrix;
        }
    }
}

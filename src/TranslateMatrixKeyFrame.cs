/*
 * Produces a WPF matrix key frame that slides the incoming base matrix by a per-axis distance.
 * Each distance grows with elapsed time from a starting speed and an acceleration over Duration.
 * The sign of each speed sets that axis's direction.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PCPreview
{
    class TranslateMatrixKeyFrame : MatrixKeyFrame
    {
        private double m_XV;
        private double m_YV;
        private double m_XA;
        private double m_YA;
        private double m_Duration;

        public TranslateMatrixKeyFrame(System.Windows.Media.Matrix value, KeyTime keyTime)
        {
            this.KeyTime = keyTime;
            this.Value = value;

            // All-zero defaults give zero displacement, so a frame without speeds, accelerations
            // or Duration returns the base matrix unchanged.
            m_XV = 0;
            m_YV = 0;
            m_XA = 0;
            m_YA = 0;
            m_Duration = 0;
        }

        public double XV
        {
            get { return m_XV; }
            set { m_XV = value; }
        }

        public double YV
        {
            get { return m_YV; }
            set { m_YV = value; }
        }

        public double XA
        {
            get { return m_XA; }
            set { m_XA = value; }
        }

        public double YA
        {
            get { return m_YA; }
            set { m_YA = value; }
        }

        public double Duration
        {
            get { return m_Duration; }
            set { m_Duration = value; }
        }

        /// <summary>
        /// Freezable cloning creates the copy here. The five motion values are plain fields rather
        /// than dependency properties, so they must be copied explicitly or the clone would not
        /// move.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            TranslateMatrixKeyFrame frame = new TranslateMatrixKeyFrame(this.Value, this.KeyTime);

            frame.XV = m_XV;
            frame.YV = m_YV;
            frame.XA = m_XA;
            frame.YA = m_YA;
            frame.Duration = m_Duration;

            return frame;
        }

        protected override Matrix InterpolateValueCore(Matrix baseValue, double keyFrameProgress)
        {
            Matrix matrix = new Matrix();

            // A new Matrix is identity, so appending baseValue yields a working copy of it.
            matrix.Append(baseValue);

            double second = keyFrameProgress * m_Duration;

            // Speed magnitude plus half acceleration times time squared, then signed by the speed.
            // With XV=-100, XA=-20, Duration=1 and progress 1, this gives 100-10=90, negated to
            // -90, so an acceleration opposite to the speed slows the slide. A zero speed counts
            // as positive, so the acceleration's own sign then sets the direction.
            double offsetX = Math.Abs(m_XV) * second + 0.5 * m_XA * second * second;
            double offsetY = Math.Abs(m_YV) * second + 0.5 * m_YA * second * second;

            if (m_XV < 0) offsetX = -offsetX;

            if (m_YV < 0) offsetY = -offsetY;

            // Adding straight to the offsets moves the result in output space, unaffected by any
            // rotation or scale already in the base matrix.
            matrix.OffsetX += offsetX;
            matrix.OffsetY += offsetY;

            return matrix;
        }
    }
}

/*
 * Per-image record: a source path, a thumbnail bitmap, a larger work bitmap and the image's pixel
 * size. It holds no logic. The constructor leaves both bitmaps null and both sizes zero, and
 * TouchedImage.IsPreparing reports true until at least one bitmap is set.
 */
using System.Windows.Media.Imaging;

namespace PCPreview {
    public class ImageData {
        private string m_FilePath;

        private BitmapImage m_ThumbImage;
        private BitmapImage m_WorkImage;

        /// <summary>
        /// Pixel dimensions that TouchedImage.UpdateSize passes to MainWindow.FitInRect; they stay
        /// zero until assigned.
        /// </summary>
        private double m_ImageWidth;
        private double m_ImageHeight;

        public ImageData() {
            m_ThumbImage = null;
            m_WorkImage = null;
            m_ImageWidth = 0;
            m_ImageHeight = 0;
        }

        public string FilePath {
            get {
                return m_FilePath;
            }

            set {
                m_FilePath = value;
            }
        }

        public BitmapImage ThumbImage {
            get {
                return m_ThumbImage;
            }

            set {
                m_ThumbImage = value;
            }
        }

        public BitmapImage WorkImage {
            get {
                return m_WorkImage;
            }

            set {
                m_WorkImage = value;
            }
        }

        public double ImageWidth {
            get {
                return m_ImageWidth;
            }

            set {
                m_ImageWidth = value;
            }
        }

        public double ImageHeight {
            get {
                return m_ImageHeight;
            }

            set {
                m_ImageHeight = value;
            }
        }
    }

}

/*
 * Task that, when run, posts its ImageData to MainWindow.OnUpdateWorkImageData through
 * m_MainThreadSC, so the handler runs on that context rather than the calling thread.
 */
namespace PCPreview {
    internal class ReadImageTaskItem : TaskItem {
        private ImageData m_ImageData = null;

        public ReadImageTaskItem(ImageData imageData) {
            m_ImageData = imageData;
        }

        override public void Run() {
            MainWindow.s_MainWindow.m_MainThreadSC.Post(
                    MainWindow.s_MainWindow.OnUpdateWorkImageData, m_ImageData);
        }
    }

}

/*
 * Base for queued work; TaskThread calls Run once for each item it dequeues.
 */
namespace PCPreview {
    internal abstract class TaskItem {
        protected TaskItem() {
        }

        public abstract void Run();
    }

}

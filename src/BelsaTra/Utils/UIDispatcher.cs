using System.Windows.Threading;

namespace BelsaTra.Utils
{
    public static class UIDispatcher
    {
        private static Dispatcher dispatcher;

        /// <summary>
        /// The UI thread's dispatcher. The application sets it at its start; until then it is the
        /// dispatcher of the first thread that reads it.
        /// </summary>
        public static Dispatcher Dispatcher
        {
            get => dispatcher ?? (dispatcher = Dispatcher.CurrentDispatcher);
            set => dispatcher = value;
        }
    }
}

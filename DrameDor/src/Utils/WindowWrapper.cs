using System.Windows;
using This.ServiceLocation;

namespace DrameDor.Utils
{
    /// <summary>
    /// Gives one live window of type T: the window is created through the container the first time
    /// and again after the last one was closed, since a closed window cannot be shown again.
    /// </summary>
    public class WindowWrapper<T> where T : Window
    {
        private readonly IServiceLocator container;
        private T window;

        public WindowWrapper(IServiceLocator container)
        {
            this.container = container;
        }

        public T WindowInstance
        {
            get
            {
                if (window == null)
                {
                    window = container.GetInstance<T>();
                    window.Closed += (sender, e) =>
                    {
                        if (sender == window)
                        {
                            window = null;
                        }
                    };
                }
                return window;
            }
        }
    }
}

using System.Windows;

namespace MidaNia
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The constructor runs before the startup window is created.
        /// </summary>
        public App()
        {
            // Before MainWindow first needs K4os.Hash.xxHash, which the exe carries as a resource
            EmbeddedAssemblyLoader.Initialize();
        }
    }

}

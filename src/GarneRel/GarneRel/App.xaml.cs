using MaterialDesignThemes.Wpf;
using Zalmerix.GarneRel.Monitors;
using Zalmerix.GarneRel.ViewModels;
using System.Timers;
using System.Windows;

namespace Zalmerix.GarneRel
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
    }
}

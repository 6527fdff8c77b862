using System.Reflection;
using System.Windows;

namespace Zalmerix.GarneRel
{
    /// <summary>
    /// AboutDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            AppNameText.Text = $"{Properties.Resources.AppName} {Assembly.GetExecutingAssembly().GetName().Version}";
        }

        /// <summary>
        /// Shows the dialog over owner until it is closed.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            Owner = owner;
            return ShowDialog();
        }
    }
}

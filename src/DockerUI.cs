/*
 * Hosts the docker as a WPF user control and keeps the host application and theme controller.
 */
using Corel.Interop.VGCore;
using System.Windows;


namespace TorroLix
{
    public partial class DockerUI : System.Windows.Controls.UserControl
    {
        private Corel.Interop.VGCore.Application corelApp;
        private TorroLix.Styles.StylesController stylesController;

    }
}

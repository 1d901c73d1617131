/*
 * Stands in for CorelDRAW as the docker's host: it does CorelDRAW's part over the VGCore stand-in
 * and no more. It creates the Application with a document holding an A4 page and two selected
 * rectangles of different sizes, creates the docker with it and shows it in a window. WPF runs it
 * on Windows only.
 */
using System;
using System.Windows;

namespace TorroLix.Stubs
{
    public static class CorelHost
    {
        [STAThread]
        public static void Main()
        {
            var app = new Corel.Interop.VGCore.Application();
            Corel.Interop.VGCore.Layer layer = app.CreateDocument().ActivePage.ActiveLayer;
            layer.CreateRectangle2(20, 200, 50, 50).AddToSelection();
            layer.CreateRectangle2(100, 200, 40, 30).AddToSelection();

            var window = new Window { Title = "TorroLix", Width = 320, Height = 640, Content = new DockerUI(app) };
            new System.Windows.Application().Run(window);
        }
    }
}

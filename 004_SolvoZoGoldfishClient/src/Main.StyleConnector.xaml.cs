using SolvoZo.GUILibrary;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Telerik.Windows.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using Window = System.Windows.Window;

#nullable enable
namespace SolvoZo.Goldfish.Client
{
    public partial class Main : Window, IStyleConnector
    {
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 2:
                    ((TextBlock) target).MouseLeftButtonUp += new MouseButtonEventHandler(this.TextBlock_MouseLeftButtonUp);
                    break;
                case 3:
                    ((TextBlock) target).MouseLeftButtonUp += new MouseButtonEventHandler(this.TextBlock_MouseLeftButtonUp);
                    break;
                case 147:
                    ((BulletLinkControl) target).Click += new RoutedEventHandler(this.blc_Click);
                    break;
                case 170:
                    ((Button) target).Click += new RoutedEventHandler(this.btnRem_Click);
                    break;
            }
        }


        private class BackgroundLoadData
        {
            public RadTreeViewItem? item;
            public IEnumerable? results;
        }

        private delegate void PackStatusCallback(string status, int progress);

        private delegate void PackCompleteCallback(object sender, EventArgs e);

        private delegate void PackErrorCallback(object sender, UnhandledExceptionEventArgs e);
    }
}

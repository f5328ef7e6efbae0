/*
 * Loads the application's XAML, sets a new PhoneApplicationFrame as the root visual, and carries
 * settable flags, a text value, a URI and a stack of URIs, with no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Phone.Controls;

namespace TXTReader
{
    public partial class App : Application
    {
        public bool IsAuthorized { get; set; }

        public bool ShortcutWentThrough { get; set; }

        public string MostRecentThumnail { get; set; }

        public Uri WebCurrent { get; set; }

        public Stack<Uri> WebBackStack { get; set; }

        public App()
        {
            InitializeComponent();
            RootVisual = new PhoneApplicationFrame();
        }
    }
}

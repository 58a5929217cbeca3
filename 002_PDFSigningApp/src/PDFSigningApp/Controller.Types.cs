/*
 * Nested helper types for the Controller user control: a comparer that wraps a two-argument
 * delegate so any comparison function can be passed where an IComparer<T> is expected, and an enum
 * of two named integer values.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFSigningApp.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using BackgroundWorker = System.ComponentModel.BackgroundWorker;
using DataFormats = System.Windows.Forms.DataFormats;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace PDFSigningApp
{
    [ComVisible(false)]
    public partial class Controller : UserControl, IController
    {
        /// <summary>
        /// The logger is fetched by a fixed name rather than by type, so log configuration has to
        /// refer to that name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("ControllerSignature");

        //Outer class used to sort list of pages
        public class FunctionalComparer<T> : IComparer<T>
        {
            /// <summary>
            /// Supplies every comparison result; its sign decides order, negative meaning x sorts
            /// first.
            /// </summary>
            private readonly Func<T, T, int> comparer;

            public FunctionalComparer(Func<T, T, int> comparer)
            {
                this.comparer = comparer;
            }

            /// <summary>
            /// Static factory equivalent to the constructor that returns the comparer as the
            /// interface type.
            /// </summary>
            public static IComparer<T> Create(Func<T, T, int> comparer)
            {
                return new FunctionalComparer<T>(comparer);
            }

            public int Compare(T x, T y)
            {
                return comparer(x, y);
            }
        }

        /// <summary>
        /// The names match Win32 GetDeviceCaps indexes, which is why the enum is backed by int.
        /// </summary>
        public enum DeviceCap : int
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }
    }
}

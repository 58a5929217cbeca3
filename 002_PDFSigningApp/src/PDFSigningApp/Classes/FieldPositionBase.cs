/*
 * Describes a field as a rectangle on a page given by two corner points, plus the display and
 * state flags that the checkbox and comment positions inherit.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFSigningApp.Classes
{
    [ComVisible(false)]
    public class FieldPositionBase
    {
        public FieldPositionBase()
        {
            // Each instance gets a fresh Guid, so two positions with the same Name still differ by
            // ID.
            ID = Guid.NewGuid();
        }
        public int Page { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }

        public string Name { get; set; }
        public Guid ID { get; set; }
        /// <summary>
        /// Abs makes the size independent of corner order: X1 = 100 and X2 = 40 give Width 60.
        /// </summary>
        public double Width { get => Math.Abs(X2 - X1); }
        public double Height { get => Math.Abs(Y2 - Y1); }

        public double PicWidth { get; set; }
        public double PicHeight { get; set; }
        public bool IsModified { get; set; }
        //not modified fields will be ignored

        public bool IsVisible { get; set; } = true;
        public bool IsNew { get; set; }
        public bool IsRequired { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public int TabIndex { get; set; }  //to sort signing
    }
}

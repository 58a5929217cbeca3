using System;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using log4net;

namespace PDFSigningApp.Classes
{
    static class Extensions
    {
        static readonly ILog log = LogManager.GetLogger(nameof(Extensions));

        /// <summary>
        /// Walks from the given type up through its base types. On each type it first looks for a
        /// delegate field named exactly eventName, then for a field named "EVENT_" plus the
        /// upper-case name. It returns null if neither is found anywhere.
        /// </summary>
        static FieldInfo GetEventField(this Type type, string eventName)
        {
            FieldInfo field = null;
            while (type != null)
            {
                // Try to find the field according to the EventHandler naming standards
                field = type.GetField(eventName, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
                // The delegate type check skips a same-named field that is not a delegate, and the
                // search moves on.
                if (field != null && (field.FieldType == typeof(MulticastDelegate) || field.FieldType.IsSubclassOf(typeof(MulticastDelegate))))
                    break;

                // Try to find a field that is associated with the event
                field = type.GetField("EVENT_" + eventName.ToUpperInvariant(), BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
                // A field of the EVENT_ form is accepted without any type check.
                if (field != null)
                    break;

                // Progress to base type
                type = type.BaseType;
            }
            return field;
        }

        /// <summary>
        /// This method will remove all event-handlers from an objets event
        /// </summary>
        /// <param name="target">The object to remove event-handler from</param>
        /// <param name="eventName">The name of the event to remove</param>
        public static void ClearEventInvocations(this object target, string eventName)
        {
            // A null target, a null name, or an event with no backing field that can be found all
            // return silently.
            if (target == null || eventName == null)
                return;

            FieldInfo field = GetEventField(target.GetType(), eventName);
            if (field == null)
                return;

            // An EVENT_ field is only the key of the handlers in the component's own Events list,
            // so that entry is emptied; a delegate field is nulled, dropping every subscriber at
            // once instead of removing them one by one.
            if (field.Name.StartsWith("EVENT_"))
                ((System.ComponentModel.EventHandlerList)target.GetType().GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target))[field.GetValue(target)] = null;
            else
                field.SetValue(target, null);
        }

        /// <summary>
        /// This method will remove all event-handlers from an objets routed event
        /// </summary>
        /// <param name="element">The object to remove event-handler from</param>
        /// <param name="routedEvent">The routed event to remove</param>
        public static void RemoveRoutedEventHandlers(this UIElement element, RoutedEvent routedEvent)
        {
            if (element == null)
                return;
            try
            {
                // Get the EventHandlersStore instance which holds event handlers for the specified element.
                // The EventHandlersStore class is declared as internal.
                var eventHandlersStoreProperty = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.Instance | BindingFlags.NonPublic);
                // This is null when no routed handler was ever added to the element.
                object eventHandlersStore = eventHandlersStoreProperty.GetValue(element, null);
                if (eventHandlersStore == null)
                    return;

                // Invoke the GetRoutedEventHandlers method on the EventHandlersStore instance 
                // for getting an array of the subscribed event handlers.
                var getRoutedEventHandlers = eventHandlersStore.GetType().GetMethod("GetRoutedEventHandlers", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var routedEventHandlers = getRoutedEventHandlers.Invoke(eventHandlersStore, new object[] { routedEvent }) as RoutedEventHandlerInfo[];
                if (routedEventHandlers == null)
                    return;

                // Iteratively remove all routed event handlers from the element.
                foreach (var routedEventHandler in routedEventHandlers)
                    element.RemoveHandler(routedEvent, routedEventHandler.Handler);
            }
            catch (Exception ex)
            {
                // Reflection failures are logged and swallowed, and any handlers not yet removed
                // stay attached.
                log.Error(ex);
            }
        }

        public static int Find(this byte[] buff, byte[] search)
        {
            if (buff == null)
                return -1;
            // Returns the index of the first match, or -1. Example: buff {1,2,3,2,3} with search
            // {2,3} returns 1. The loop bound keeps i + j inside buff.
            for (int i = 0; i <= buff.Length - search.Length; i++)
            {
                if (buff[i] == search[0])
                {
                    int j = 1;
                    for (; j < search.Length; j++)
                    {
                        if (buff[i + j] != search[j])
                            break;
                    }
                    if (j == search.Length)
                        return i;
                }
            }
            return -1;
        }

        public static string ToBase64(this byte[] buffer)
        {
            // A null buffer encodes as an empty string instead of throwing.
            return Convert.ToBase64String(buffer ?? new byte[0]);
        }

        public static byte[] FromBase64(this string base64)
        {
            // Null or empty input gives null, not an empty array. Malformed base64 still throws
            // FormatException.
            if (string.IsNullOrEmpty(base64))
                return null;
            return Convert.FromBase64String(base64);
        }

        public static T ToNumber<T>(this string str) where T: struct
        {
            // Null or empty input gives default(T), which is 0 for numeric types. The invariant
            // culture makes "1.5" parse the same way on every locale.
            if (string.IsNullOrEmpty(str))
                return default(T);
            return (T)Convert.ChangeType(str, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static System.Drawing.Bitmap ToBitmap(this BitmapSource bitmapSource)
        {
            // The stream is not disposed because GDI+ Image.FromStream needs it open for the whole
            // life of the bitmap.
            var ms = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            encoder.Save(ms);
            ms.Position = 0;
            return System.Drawing.Image.FromStream(ms) as System.Drawing.Bitmap;
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Copies the bitmap into a BitmapSource through a GDI handle, and deletes the handle.
        /// </summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        public static BitmapImage ToBitmapImage(this byte[] imgBuffer)
        {
            using (var ms = new MemoryStream(imgBuffer))
            {
                return ms.ToBitmapImage();
            }
        }

        public static BitmapImage ToBitmapImage(this Stream stream)
        {
            using (var ms = new RecycableMemoryStream.WrappingStream(stream))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed when the
                // using block ends. Freeze makes the image usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Copies the pixels into a new WriteableBitmap stamped with 96 DPI, so WPF sizes it by its
        /// pixel count instead of the source DPI.
        /// </summary>
        public static BitmapSource ConvertBitmapTo96DPI(this BitmapImage bitmapImage)
        {
            //WriteableBitmap - ok but has no dispose - so don't dispose
            System.GC.WaitForPendingFinalizers();

            double dpi = 96;
            int width = bitmapImage.PixelWidth;
            int height = bitmapImage.PixelHeight;
            int stride = (width * bitmapImage.Format.BitsPerPixel + 7) / 8;
            byte[] pixelData = new byte[stride * height];
            bitmapImage.CopyPixels(pixelData, stride, 0);
            var _writeableBitmap = new WriteableBitmap(width, height, dpi, dpi, bitmapImage.Format, null);
            Int32Rect rect = new Int32Rect(0, 0, width, height);
            _writeableBitmap.WritePixels(rect, pixelData, stride, 0);
            return _writeableBitmap;
        }

        public static byte[] ToBufferJpeg(this BitmapSource bitmapSource)
        {
            using (var ms = new MemoryStream())
            {
                // Quality is fixed at 90; the ImageJpegQuality and TabletJpegQuality settings are
                // not read here.
                var encoder = new JpegBitmapEncoder() { QualityLevel = 90 };
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        public static byte[] ToBufferPng(this BitmapSource bitmapSource)
        {
            using (var ms = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        public static bool StartsWithInvariant(this string str, string prefix)
        {
            // Compares without regard to case, using invariant culture rules. str must not be
            // null.
            return str.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);
        }

        public static void SafeDelete(this string filePath)
        {
            try
            {
                // File.Delete does nothing when the file is missing. Other failures, such as a
                // locked file, are logged and swallowed.
                System.IO.File.Delete(filePath);
            }
            catch (Exception ex)
            {
                log.Error("", ex);
            }
        }
    }
}

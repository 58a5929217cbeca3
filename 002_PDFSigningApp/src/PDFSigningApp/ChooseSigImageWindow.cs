/*
 * Lets the user manage a folder of stamp images under the roaming application data folder and
 * choose one, keeping the chosen file's path in a text file in user and assembly scoped isolated
 * storage. ReloadStamps rebuilds the list from the folder each time it changes, after an upload or
 * a context menu delete, and preselects the stored path. The OK button writes the selection back
 * to storage. GetSelectedStamp reads that stored path for other code and falls back to an embedded
 * resource image when the path is missing or points to no file.
 */
using log4net;
using PDFSigningApp.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PDFSigningApp
{
    /// <summary>
    /// Interaction logic for ChooseSigImageWindow.xaml
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public partial class ChooseSigImageWindow : Window
    {
        /// <summary>
        /// Shared by all instances; image load failures and save errors are written here rather
        /// than stopping the window.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger("ChooseSigImageWindow");

        public ChooseSigImageWindow()
        {
            InitializeComponent();

            ReloadStamps();
        }

        /// <summary>
        /// Returns the stored stamp path if that file still exists; otherwise writes the embedded
        /// default image into the stamps folder and returns its path; any exception yields null.
        /// </summary>
        public static string GetSelectedStamp()
        {
            try
            {
                string selectedimage = string.Empty;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null))
                {
                    if (store.FileExists("selected_image.txt"))
                    {
                        IsolatedStorageFileStream iss = store.OpenFile("selected_image.txt", FileMode.Open, FileAccess.Read);
                        using (StreamReader isreader = new StreamReader(iss))
                        {
                            selectedimage = isreader.ReadToEnd();
                            isreader.Close();
                        }
                    }
                    store.Close();

                    // An empty or stale stored path fails this check, so callers still get a
                    // usable image instead of a missing file.
                    if (File.Exists(selectedimage))
                        return selectedimage;
                }
                string comdadir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string comdappdir = Path.Combine(comdadir, "Torrelia");
                string comdastampsdir = Path.Combine(comdappdir, "Stamps");
                // CreateDirectory does nothing if the folder exists, so the fallback works on
                // first run.
                Directory.CreateDirectory(comdastampsdir);
                string hatimafile = Path.Combine(comdastampsdir, "hatima1.jpg");
                // The default image is rewritten on every fallback call, overwriting any file of
                // the same name.
                Properties.Resources.hatima1.Save(hatimafile);
                return hatimafile;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the whole list, so the delete handler can call it again after removing a file.
        /// </summary>
        private void ReloadStamps()
        {
            //Open the folder for stamps
            string comdadir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string comdappdir = Path.Combine(comdadir, "Torrelia");
            string comdastampsdir = Path.Combine(comdappdir, "Stamps");

            if (!Directory.Exists(comdastampsdir))
                Directory.CreateDirectory(comdastampsdir);

            List<System.Windows.Controls.Image> images = new List<System.Windows.Controls.Image>();

            System.Windows.Controls.Image selectedimage = null;
            string selectedimagepath = string.Empty;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null))
            {
                if (store.FileExists("selected_image.txt"))
                {
                    IsolatedStorageFileStream iss = store.OpenFile("selected_image.txt", FileMode.Open, FileAccess.Read);
                    using (StreamReader isreader = new StreamReader(iss))
                    {
                        selectedimagepath = isreader.ReadToEnd();
                        isreader.Close();
                    }
                }
                store.Close();
            }

            // Only .png, .jpg and .jpeg files are listed, matched case-insensitively on the
            // extension.
            foreach (string file in Directory.EnumerateFiles(comdastampsdir, "*.*").Where(a => a.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    // ReadAllBytes closes the file before decoding, and the image is built from
                    // the in-memory bytes.
                    using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(file)))
                    {
                        // Tag keeps the full path; both the delete handler and the OK button read
                        // the file from it.
                        System.Windows.Controls.Image image = new System.Windows.Controls.Image() { Tag = file };
                        System.Windows.Media.Imaging.BitmapImage bi = ms.ToBitmapImage();
                        image.Source = bi;

                        ContextMenu cm = new ContextMenu();
                        MenuItem mi = new MenuItem() { Header = "מחק" };
                        mi.Click += (o, e) =>
                        {
                            MenuItem mioDeleteFile = o as MenuItem;
                            // The menu item does not know its image, so the handler walks up to
                            // the context menu and takes the control it was opened on.
                            System.Windows.Controls.Image imgParent = (mioDeleteFile.Parent as ContextMenu).PlacementTarget as System.Windows.Controls.Image;
                            File.Delete(imgParent.Tag.ToString());
                            ReloadStamps();
                        };
                        cm.Items.Add(mi);

                        image.ContextMenu = cm;

                        images.Add(image);

                        if (!string.IsNullOrEmpty(selectedimagepath))
                        {
                            // Plain string equality is case-sensitive, so the stored path must
                            // match the enumerated path exactly for the item to be preselected.
                            if (selectedimagepath.Equals(file))
                                selectedimage = image;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable image is logged and skipped, so one bad file does not empty
                    // the list.
                    log.Error(ex);
                }
            }

            this.stampsList.ItemsSource = images;
            // If no listed file matches the stored path, the list's current selection is kept.
            this.stampsList.SelectedItem = selectedimage ?? this.stampsList.SelectedItem;
        }

        /// <summary>
        /// Handles all three buttons and tells them apart by comparing the sender.
        /// </summary>
        private void Button_Click(object sender, EventArgs e)
        {
            if (sender == this.btnUpload)
            {
                Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = "Image Files | *.png;*.jpeg;*.jpg";
                if (ofd.ShowDialog() ?? false)
                {
                    string imagefilepath = ofd.FileName;
                    if (!string.IsNullOrEmpty(imagefilepath))
                    {
                        string comdadir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        string comdappdir = Path.Combine(comdadir, "Torrelia");
                        string comdastampsdir = Path.Combine(comdappdir, "Stamps");
                        // Uploading a file with the same name replaces the existing stamp; a file
                        // chosen from the stamps folder itself is already there.
                        string stampfilepath = Path.GetFullPath(Path.Combine(comdastampsdir, Path.GetFileName(imagefilepath)));
                        // Comparing full paths case-insensitively skips copying a file onto itself
                        // when it was picked from the stamps folder.
                        if (!string.Equals(Path.GetFullPath(imagefilepath), stampfilepath, StringComparison.OrdinalIgnoreCase))
                            File.Copy(imagefilepath, stampfilepath, true);
                    }
                }
                // Runs even when the dialog was cancelled, refreshing the list from disk.
                ReloadStamps();
            }
            else if (sender == this.btnCancel)
            {
                this.Close();
            }
            else if (sender == this.btnOK)
            {
                try
                {
                    // With nothing selected, OK just closes without changing the stored path.
                    if (this.stampsList.SelectedItem is System.Windows.Controls.Image)
                    {
                        System.Windows.Controls.Image image = stampsList.SelectedItem as System.Windows.Controls.Image;
                        string selectedimage = image.Tag as string;
                        using (IsolatedStorageFile store = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null))
                        {
                            // OpenOrCreate below does not truncate, so the old file is deleted
                            // first; otherwise a shorter new path would leave the tail of a longer
                            // old one. A missing file makes the delete throw, and that error is
                            // ignored.
                            try { store.DeleteFile("selected_image.txt"); } catch { }
                            IsolatedStorageFileStream iss = store.OpenFile("selected_image.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite);
                            using (StreamWriter iswriter = new StreamWriter(iss))
                            {
                                iswriter.Write(selectedimage);
                                iswriter.Close();
                                store.Close();
                            }
                        }
                    }
                    this.Close();
                }
                catch (Exception ex)
                {
                    // On a save error the message is shown and the window stays open, because
                    // Close is skipped.
                    log.Error(ex);
                    MessageBox.Show(ex.Message);
                }
            }
        }
    }
}

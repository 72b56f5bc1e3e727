// The host's part, and no more: opens one photo file in the darkroom, as Family Tree Maker would.
// Usage: Example.exe photo.jpg
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using FTM.Shared;
using FTM.Shared.AlbumWalk.Interfaces;
using MyFamily.Shared.Interfaces;
using RestorePhotoLibrary.Controls;
using RestorePhotoLibrary.ViewModel;

namespace Example
{
    /// <summary>
    /// Main only builds the pieces, so the startup order is set here: the darkroom is opened and
    /// switched to Repair before the view exists, and the view reads the view model only when it
    /// loads, which happens inside application.Run.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment; without this attribute, creating
        /// the Application or Window throws.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var application = new Application();
            // GetFullPath makes the path absolute, so the backup path and the later save do not
            // depend on the current directory.
            var photo = new Photo(Path.GetFullPath(args[0]));
            var window = new Window { Title = photo.Filename, Width = 1100, Height = 750 };
            // Host gets the window so that Cancel, RevertToOriginal and ApplyChanges can close it,
            // which ends application.Run.
            var viewModel = new DarkRoomViewModel(new Host(window));
            IDarkRoom darkRoom = viewModel;

            darkRoom.Open(photo);
            darkRoom.SwitchTo(DarkRoomTool.Repair);
            window.Content = new DarkRoomView { DataContext = viewModel };
            // Run blocks until the window closes, either through a Host method or by the user.
            application.Run(window);

            // Runs only after the window has closed, so the darkroom is closed and disposed after
            // the UI is gone.
            darkRoom.Close();
            viewModel.Dispose();
        }
    }

    /// <summary>The host's side of the darkroom: takes the result and closes the window.</summary>
    internal class Host : IDarkRoomParent
    {
        private readonly Window window;

        public Host(Window window)
        {
            this.window = window;
        }

        /// <summary>
        /// Starts empty, and nothing here adds to it.
        /// </summary>
        public IReadOnlyDictionary<IMedia, IAlbumWalkTapFile> AlbumWalkTapFilePool { get; } = new Dictionary<IMedia, IAlbumWalkTapFile>();

        public bool HasOriginalBitmap(IMedia media)
        {
            // True only while the ".original" copy exists beside the photo file.
            return media.Backuper.IsBackupExists();
        }

        public void ShowHelp()
        {
            MessageBox.Show("Faded photo repair: Light, Moderate or Intensive, then fine-tune in Advanced settings.\n" +
                "Crop: choose a shape, move, resize and rotate it, then Done.\n" +
                "Fix flaws: dust and scratches, shiny face, or the clone stamp (the first click picks its source, Alt+click picks another).", "Help");
        }

        public void Cancel()
        {
            this.window.Close();
        }

        public void RevertToOriginal(IMedia media)
        {
            // Overwrites the photo with its backup, then deletes the backup, so HasOriginalBitmap
            // turns false afterwards.
            File.Copy(media.Backuper.GetBackupPath(), media.Filename, true);
            media.Backuper.DeleteBackup(false);
            this.window.Close();
        }

        public void ApplyChanges(IMedia media, BitmapSource bitmap)
        {
            // Writes the result over the photo's own path.
            bitmap.Save(media.Filename);
            this.window.Close();
        }
    }

    /// <summary>The photo file, and its backup: a copy beside it, its path plus ".original".</summary>
    internal class Photo : IMedia, IMediaBackuper
    {
        public Photo(string filename)
        {
            this.Filename = filename;
        }

        public string Filename { get; }

        public IMediaBackuper Backuper => this;

        /// <summary>
        /// For example, "C:\p\a.jpg" gives "C:\p\a.jpg.original".
        /// </summary>
        private string BackupPath => this.Filename + ".original";

        public string GetBackupPath()
        {
            // Returns null when there is no backup, rather than a path to a missing file.
            return this.IsBackupExists() ? this.BackupPath : null;
        }

        public bool IsBackupExists()
        {
            return File.Exists(this.BackupPath);
        }

        public void CreateBackup(bool overwrite)
        {
            // With overwrite false, File.Copy throws IOException if a backup already exists.
            File.Copy(this.Filename, this.BackupPath, overwrite);
        }

        public void DeleteBackup(bool force)
        {
            // File.Delete does not throw when the file is absent.
            File.Delete(this.BackupPath);
        }
    }
}

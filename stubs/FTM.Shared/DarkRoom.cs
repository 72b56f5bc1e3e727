// Stands in for Family Tree Maker's shared libraries FTM.Shared and MyFamily.Shared, which can't
// be had: the host's side of the darkroom, the media it opens and the AlbumWalk tap file.
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using FTM.Shared.AlbumWalk.Interfaces;
using MyFamily.Shared.Interfaces;

namespace FTM.Shared
{
    public enum DarkRoomTool
    {
        None,
        Repair,
        Crop,
        FixFlaw,
    }

    public interface IDarkRoom
    {
        void Open(IMedia media);

        void SwitchTo(DarkRoomTool tool);

        void Close();
    }

    public interface IDarkRoomParent
    {
        IReadOnlyDictionary<IMedia, IAlbumWalkTapFile> AlbumWalkTapFilePool { get; }

        bool HasOriginalBitmap(IMedia media);

        void ShowHelp();

        void Cancel();

        void RevertToOriginal(IMedia media);

        void ApplyChanges(IMedia media, BitmapSource bitmap);
    }
}

namespace FTM.Shared.AlbumWalk.Interfaces
{
    public interface IAlbumWalkTapFile
    {
        string ImageFilePath { get; }

        bool HasBackup { get; }

        string BackupStoryImageFilePath { get; }
    }
}

namespace MyFamily.Shared.Interfaces
{
    public interface IMedia
    {
        string Filename { get; }

        IMediaBackuper Backuper { get; }
    }

    public interface IMediaBackuper
    {
        string GetBackupPath();

        bool IsBackupExists();

        void CreateBackup(bool overwrite);

        void DeleteBackup(bool force);
    }
}

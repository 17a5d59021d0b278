namespace WPTcpConnections.FileSystemProviders {
    /// <summary>
    /// Values are positional, so new back ends go at the end. Inserting one in the middle would
    /// shift the values after it.
    /// </summary>
    public enum AllProviders { BaseProvider, // Abstract
        MultiStorageProvder, // Logical combination of Provider like Recent, Favorites, Folders
        IsoStorage, // Phone's isolated storage
        PhotoStorage, // Phone's photos and camera
        WindowsProvider, // Win8.\Phone 8 native storage
        SkyDrive, // MS cloud
        Dropbox, // ... and dropbox
        Box, // ... and box
        YandexDisk, // ... and Yandex
        SDCardProvider, // SD card support
        GoogleDrive,    // Google Drive
        CopyCom,         // Copy.com
        FullSDCard // All mimetypes on sd card
    }

    /// <summary>
    /// fsi and fst prefixes keep these values distinct from similarly named members elsewhere.
    /// </summary>
    public enum FileSystemItemType { fsiFolder, fsiFile}
    public enum FileSystemStorageTypes { fstVirtual, fstPhysical, fstNetwork,
        fstHDD, // a desktop computer's disk, which the app opens in place; no storage of the phone is one
        MultiStorage // a combined storage whose files the app opens in place; none of the phone's storages is one
    }

    /// <summary>
    /// The system whose path rules a provider's names follow; the phone is the only one.
    /// </summary>
    public enum PlatformID { WinPhone }

    /// <summary>
    /// Takes one item's content for an archive, under its name in the archive.
    /// </summary>
    public delegate void OnAddFileToZip(string entryName, System.IO.Stream data, object archive);

    /// <summary>
    /// A provider that keeps its files on another provider's storage.
    /// </summary>
    public interface IFileArchiver
    {
        BaseFileSystemProvider Storage { get; }
    }
}

using System;
using System.Collections.Generic;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// The main page's file clipboard: the items cut or copied for a later paste.
    /// </summary>
    public class ClipboardClass
    {
        public delegate void ClipboardChangedEventHandler(object sender, EventArgs e);

        public event ClipboardChangedEventHandler OnClipboardChanged;

        public List<FileItem> Files { get; private set; }

        public bool IsCut { get; private set; }

        public bool IsEmpty
        {
            get { return Files.Count == 0; }
        }

        public bool ContainsFolder
        {
            get { return Files.Exists(x => x.IsFolder); }
        }

        /// <summary>
        /// The first folder on the clipboard (null when there is none).
        /// </summary>
        public WPTcpConnections.FileSystemProviders.FileSystemItem FirstFolder
        {
            get { FileItem folder = Files.Find(x => x.IsFolder); return folder == null ? null : folder.fsItem; }
        }

        public ClipboardClass()
        {
            Files = new List<FileItem>();
        }

        public void Clear()
        {
            Files.Clear();
            IsCut = false;
            Changed();
        }

        public void AddCopy(FileItem item)
        {
            Add(item, false);
        }

        public void AddCut(FileItem item)
        {
            Add(item, true);
        }

        /// <summary>
        /// A cut and a copy are not mixed: switching between them empties the clipboard first.
        /// </summary>
        void Add(FileItem item, bool isCut)
        {
            if (IsCut != isCut)
                Files.Clear();
            IsCut = isCut;
            if (!Files.Contains(item))
                Files.Add(item);
            Changed();
        }

        void Changed()
        {
            if (OnClipboardChanged != null)
                OnClipboardChanged(this, EventArgs.Empty);
        }
    }
}

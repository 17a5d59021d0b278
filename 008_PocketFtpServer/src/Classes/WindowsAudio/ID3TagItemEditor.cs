namespace PocketFtpServer.Classes.WindowsAudio
{
    /// <summary>
    /// The tag fields of one MP3 file while they are edited.
    /// </summary>
    public class ID3TagItemEditor
    {
        public TagLib.Tag ID3Tag { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Comments { get; set; }
        public uint Year { get; set; }
        public byte[] Picture { get; set; }
        public int GenreIndex { get; set; }
        public string Genre { get; set; }
        public int BitRate { get; set; }
        public uint TrackNum { get; set; }
        public bool IsVbr { get; set; }
    }
}

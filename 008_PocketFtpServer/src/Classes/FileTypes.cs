/*
 * Lists file categories with explicit values that are not in declaration order; together they
 * cover every integer from 0 to 24.
 */
namespace PocketFtpServer.Classes
{
    public enum FileTypes
    {
        ftUpFolder = 0,
        ftFolder = 1,
        /// <summary>
        /// Stands apart at 100, outside the contiguous 0–24 range.
        /// </summary>
        ftUnknown = 100,
        ftImage = 2,
        ftText = 6,
        ftDocs = 7,
        ftPdf = 3,
        ftMusic = 4,
        ftExcel = 5,
        ftVideo = 9,
        ftArchive = 10,
        ftBz2 = 8,
        ftPowerPoint = 11,
        ftNotebook = 12,
        ftXap = 13,
        ftIso = 14,
        ftBat = 15,
        ftMsi = 16,
        ftExe = 17,
        ftBin = 18,
        ftGameImages = 19,
        ftTitledVideo = 20,
        ftEbook = 21,
        ftMobi = 22,
        ftRingtone = 23,
        ftFLV = 24,
    }
}

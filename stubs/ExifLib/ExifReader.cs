// Stand-in for ExifLib's ExifReader and ExifTags: reads the EXIF tags of a JPEG stream through MetadataExtractor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
    /// <summary>The tags the app reads; the value is the EXIF tag number (GPS tags in the GPS directory).</summary>
    public enum ExifTags
    {
        XResolution = 0x011A, YResolution = 0x011B, ResolutionUnit = 0x0128, Make = 0x010F, Model = 0x0110, Software = 0x0131,
        ExposureTime = 0x829A, FNumber = 0x829D, ISOSpeedRatings = 0x8827, DateTimeDigitized = 0x9004, ApertureValue = 0x9202,
        ExposureBiasValue = 0x9204, Flash = 0x9209, PixelXDimension = 0xA002, PixelYDimension = 0xA003, DigitalZoomRatio = 0xA404,
        GPSLatitude = 0x10002, GPSLongitude = 0x10004, GPSAltitude = 0x10006,
    }

    public class ExifReader : IDisposable
    {
        private readonly List<MetadataExtractor.Directory> _directories;

        public ExifReader(Stream stream)
        {
            _directories = ImageMetadataReader.ReadMetadata(stream).Where(d => d is ExifDirectoryBase || d is GpsDirectory).ToList();
            if (_directories.Count == 0)
                throw new InvalidDataException("Unable to locate EXIF content");
        }

        /// <summary>The value of the tag as T; false when the picture has no such tag.</summary>
        public bool GetTagValue<T>(ExifTags tag, out T result)
        {
            result = default(T);
            int id = (int)tag & 0xFFFF;
            bool gps = (int)tag > 0xFFFF;
            var dir = _directories.FirstOrDefault(d => (d is GpsDirectory) == gps && d.ContainsTag(id));
            if (dir == null)
                return false;
            object value;
            if (typeof(T) == typeof(DateTime))
            {
                DateTime date;
                if (!dir.TryGetDateTime(id, out date))
                    return false;
                value = date;
            }
            else if (typeof(T) == typeof(string))
                value = dir.GetString(id)?.TrimEnd('\0');
            else if (typeof(T) == typeof(double))
                value = dir.GetRational(id).ToDouble();
            else if (typeof(T) == typeof(double[]))
                value = dir.GetRationalArray(id).Select(r => r.ToDouble()).ToArray();
            else
                value = Convert.ChangeType(dir.GetInt64(id), typeof(T));
            result = (T)value;
            return true;
        }

        public void Dispose() { }
    }
}

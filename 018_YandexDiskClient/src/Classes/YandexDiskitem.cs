/*
 * Plain mutable record for one listed item: name, item type, creation and modification times,
 * 64-bit size and path, with no validation or behavior.
 */
using System;
using System.Windows;
using System.IO;
using YandexDiskClient.Classes;


namespace YandexDiskClient.Classes
{
    public class YandexDiskitem
    {
        public string Name { get; set; }
        public ItemType ItemType { get; set;}
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
        public Int64 Size { get; set; }
        public string Path { get; set; }
    }
}

/*
 * Declares the two kinds of item an entry can be: a directory or a file.
 */
using System.Runtime.Serialization.Json;
using System.Windows;

namespace YandexDiskClient.Classes
{
    public enum ItemType
    {
        itDirectory,
        itFile
    }
}

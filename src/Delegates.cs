using System.IO;

namespace EasyStorage
{
    /// <summary>
    /// Delegate for performing loading operations.
    /// </summary>
    /// <param name="reader">StreamReader to read data from.</param>
    public delegate void LoadAction(StreamReader reader);

    /// <summary>
    /// Delegate for performing saving operations.
    /// </summary>
    /// <param name="writer">StreamWriter to write data to.</param>
    public delegate void SaveAction(StreamWriter writer);

    /// <summary>
    /// Delegate for the work done on an open file by a save device.
    /// </summary>
    /// <param name="stream">Stream of the file being loaded or saved.</param>
    public delegate void FileAction(Stream stream);
}

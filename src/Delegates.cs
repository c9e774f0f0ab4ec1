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
}

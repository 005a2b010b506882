// Stand-in for the named mutex, which Mono keeps inside one process: a file lock.
using System;
using System.IO;

internal class Mutex : IDisposable
{
  private FileStream file;
  public Mutex(bool initiallyOwned, string name, out bool createdNew)
  {
    file = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_')), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
    // createdNew means this process got the file lock; initiallyOwned is ignored, unlike
    // System.Threading.Mutex.
    try { file.Lock(0, 1); createdNew = true; } catch (IOException) { createdNew = false; }
  }
  public void Dispose() { file.Dispose(); }
}

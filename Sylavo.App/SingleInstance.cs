using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace Sylavo.App;

/// <summary>One-instance guard + second-instance hand-off: the first process owns a named mutex
/// and an activation event; a launch that finds them taken writes its payload (e.g. an sylavo://
/// link) to a shared section and signals the event. The names are local to the user session.</summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>Size of the shared section holding the payload.</summary>
    private const int PayloadCapacity = 4096;
    private readonly string name;
    private readonly Mutex mutex;
    private readonly EventWaitHandle activate;
    private readonly RegisteredWaitHandle? registration;
    private readonly MemoryMappedFile? section;

    public bool IsFirst { get; }

    /// <summary>Raised on the first instance with the payload of a second launch (or null).</summary>
    public event Action<string?>? Activated;

    public SingleInstance(string name)
    {
        this.name = name;
        // Whichever process creates the mutex is the first instance; the initial ownership is
        // released in Dispose.
        mutex = new Mutex(initiallyOwned: true, "Local\\" + name, out bool createdNew);
        IsFirst = createdNew;
        activate = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + name + "-activate");
        if (IsFirst)
        {
            // A named section lives only while a process holds it, so the first instance keeps it
            // open for the whole run; a later launch's payload is then still there to be read.
            section = MemoryMappedFile.CreateOrOpen("Local\\" + name + "-link", PayloadCapacity);
            // Auto-reset event with no timeout; every signal from a later launch reads the shared
            // payload and raises Activated on a thread-pool thread.
            registration = ThreadPool.RegisterWaitForSingleObject(activate, (_, _) => Activated?.Invoke(ReadPayload()), null, -1, false);
        }
    }

    /// <summary>Hands control to the first instance: stores the payload and signals it.</summary>
    public void ActivateFirst(string? payload = null)
    {
        WritePayload(payload);
        activate.Set();
    }

    private void WritePayload(string? payload)
    {
        try
        {
            // Layout is a 4-byte length followed by that many UTF-8 bytes; an empty or null
            // payload writes length 0.
            using var map = MemoryMappedFile.CreateOrOpen("Local\\" + name + "-link", PayloadCapacity);
            using var stream = map.CreateViewStream();
            using var writer = new BinaryWriter(stream, Encoding.UTF8);
            var bytes = string.IsNullOrEmpty(payload) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(payload);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        catch { }
    }

    private string? ReadPayload()
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting("Local\\" + name + "-link");
            using var stream = map.CreateViewStream();
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            var length = reader.ReadInt32();
            // Length 0, negative or beyond the section size yields null instead of reading past
            // the section.
            if (length <= 0 || length > PayloadCapacity) return null;
            return Encoding.UTF8.GetString(reader.ReadBytes(length));
        }
        catch { return null; }
    }

    public void Dispose()
    {
        registration?.Unregister(null);
        activate.Dispose();
        section?.Dispose();
        // Only the first instance owns the mutex, so only it may release it.
        if (IsFirst) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}

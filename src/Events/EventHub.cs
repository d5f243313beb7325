using System.Text.Json;
using System.Threading.Channels;

namespace FenriVia.Events;

/// <summary>
/// Olayları abonelere yayınlar.
/// Her abone kendi sınırlı kanalını tutar; dolunca en eski mesaj atılır — yavaş bir abone diğerlerini tıkamaz.
/// </summary>
public sealed class EventHub
{
    private readonly object _lock = new();
    private readonly List<Channel<string>> _subscribers = new();

    public ChannelReader<string> Subscribe(CancellationToken ct)
    {
        var ch = Channel.CreateBounded<string>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
        lock (_lock) _subscribers.Add(ch);
        // Cancelling removes the channel from the list and completes it, so the reader's loop ends
        // instead of waiting forever.
        ct.Register(() =>
        {
            lock (_lock) _subscribers.Remove(ch);
            ch.Writer.TryComplete();
        });
        return ch.Reader;
    }

    public void Publish(string type, object data)
    {
        // The event is serialized once and the same line goes to every subscriber.
        var line = JsonSerializer.Serialize(new { type, data }, Json.Options);
        lock (_lock)
            foreach (var ch in _subscribers) ch.Writer.TryWrite(line);
    }
}

/*
 * Stand-in for the Vortice.MediaFoundation package: IMFAttributes, the typed key-value store that
 * media types, activation objects and configuration objects are made of. Values keep the type
 * they were set with (UINT32, UINT64, GUID or string), and reading one under another type fails
 * with MF_E_INVALIDTYPE, reading an absent one with MF_E_ATTRIBUTENOTFOUND, as Windows does.
 */
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// A store of typed values, keyed by GUID.
/// </summary>
public class IMFAttributes : ComObject
{
    /// <summary>Guarded by itself: the store may be read and written from several threads.</summary>
    private readonly Dictionary<Guid, object> _values;

    internal IMFAttributes(int initialSize = 0)
    {
        _values = new Dictionary<Guid, object>(Math.Max(0, initialSize));
    }

    /// <summary>Sets <paramref name="key"/> to a GUID.</summary>
    public Result Set(Guid key, Guid value) => Store(key, value);

    /// <summary>Sets <paramref name="key"/> to a string.</summary>
    public Result Set(Guid key, string value) => Store(key, value);

    /// <summary>Sets <paramref name="key"/> to a UINT32.</summary>
    public Result Set(Guid key, uint value) => Store(key, value);

    /// <summary>The GUID stored under <paramref name="key"/>.</summary>
    /// <exception cref="SharpGenException">The key is absent or holds another type.</exception>
    public Guid GetGUID(Guid key) => Read<Guid>(key);

    /// <summary>The string stored under <paramref name="key"/>.</summary>
    /// <exception cref="SharpGenException">The key is absent or holds another type.</exception>
    public string GetAllocatedString(Guid key) => Read<string>(key);

    /// <summary>
    /// Interfaces are offered by what the object is: a stand-in object is asked for nothing else.
    /// </summary>
    public override T QueryInterfaceOrNull<T>() => (this as T)!;

    /// <summary>The UINT32 under <paramref name="key"/>, when there is one of that type.</summary>
    internal bool TryGetUInt32(Guid key, out uint value) => TryRead(key, out value);

    /// <summary>The UINT64 under <paramref name="key"/>, or the failure that reading it gives.</summary>
    internal Result GetUInt64(Guid key, out ulong value)
    {
        lock (_values)
        {
            value = 0;
            if (!_values.TryGetValue(key, out var stored))
                return MediaFoundationResults.AttributeNotFound;
            if (stored is not ulong wide)
                return MediaFoundationResults.InvalidType;
            value = wide;
            return Result.Ok;
        }
    }

    internal Result SetUInt64(Guid key, ulong value) => Store(key, value);

    private Result Store(Guid key, object value)
    {
        lock (_values)
            _values[key] = value;
        return Result.Ok;
    }

    private bool TryRead<T>(Guid key, out T value)
    {
        lock (_values)
        {
            if (_values.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }
        }

        value = default!;
        return false;
    }

    private T Read<T>(Guid key)
    {
        lock (_values)
        {
            if (!_values.TryGetValue(key, out var stored))
                throw MediaFoundationResults.Failure(MediaFoundationResults.AttributeNotFound, $"The attribute {key} is not set.");
            if (stored is not T typed)
                throw MediaFoundationResults.Failure(MediaFoundationResults.InvalidType, $"The attribute {key} holds a {stored.GetType().Name}.");
            return typed;
        }
    }
}

/// <summary>
/// A media type: the attributes that describe one format of a stream.
/// </summary>
public class IMFMediaType : IMFAttributes
{
    internal IMFMediaType()
    {
    }
}

/// <summary>
/// An activation object: the attributes of one device, from which its source would be created.
/// </summary>
public class IMFActivate : IMFAttributes
{
    internal IMFActivate()
    {
    }
}

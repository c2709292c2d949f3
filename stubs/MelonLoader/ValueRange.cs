// Stand-in for MelonLoader's range of a preference: the bounds a menu offers.
namespace MelonLoader.Preferences;

public class ValueRange<T>
{
    public ValueRange(T min, T max)
    {
        MinValue = min;
        MaxValue = max;
    }

    public T MinValue { get; }
    public T MaxValue { get; }
}

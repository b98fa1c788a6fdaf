/*
 * Wraps one shared System.Random behind a lock, since that type is not thread-safe; every method
 * takes the same lock before drawing.
 */
namespace QuariTix.Toolbox.Random;

public static class StaticRandom
{
    private static readonly System.Random Random = new();
    private static readonly object RandomLock = new object();

    public static int Next()
    {
        lock (RandomLock)
        {
            return Random.Next();
        }
    }

    public static int Next(int max)
    {
        lock (RandomLock)
        {
            return Random.Next(max);
        }
    }

    /// <summary>
    /// As with System.Random, min is inclusive and max exclusive, so Next(1, 7) yields 1 to 6.
    /// </summary>
    public static int Next(int min, int max)
    {
        lock (RandomLock)
        {
            return Random.Next(min, max);
        }
    }

    public static double NextDouble()
    {
        lock (RandomLock)
        {
            return Random.NextDouble();
        }
    }

    public static void NextBytes(byte[] buffer)
    {
        lock (RandomLock)
        {
            Random.NextBytes(buffer);
        }
    }
}

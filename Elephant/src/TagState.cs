using System.Threading;

namespace Elephant
{
    /// <summary>
    /// A tag waiting for the next snapshot. Consume hands it to one snapshot and clears it.
    /// </summary>
    public static class TagState
    {
        static string _pending;

        public static void Set(string tag)
        {
            Interlocked.Exchange(ref _pending, tag);
        }

        public static string Consume()
        {
            return Interlocked.Exchange(ref _pending, null);
        }
    }
}

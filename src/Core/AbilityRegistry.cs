namespace MiraVia.Core
{
    // The mod adds no abilities of its own; Plugin calls this on every scene load, so only the first call counts.
    internal static class AbilityRegistry
    {
        private static bool registered;

        public static void EnsureRegistered()
        {
            if (registered) return;
            registered = true;
        }
    }
}

/*
 * Decides whether a finished object-navigation result may still be published, and holds a
 * process-wide on/off switch for navigation that any thread can read or change.
 */
namespace SytaFen.SsmsExtension.Navigation
{
  internal static class ObjectNavigationPublicationPolicy
  {
    internal static bool IsValid(
      ObjectNavigationPublicationScope scope,
      bool viewClosed,
      bool hasAggregateFocus,
      bool documentVersionMatched,
      bool caretMatched,
      bool editorContextMatched,
      bool connectionMatched)
    {
      // A captured editor counts as current whether or not it has focus; the active-editor scope
      // also needs the view to hold aggregate focus.
      bool scopeCurrent =
        scope == ObjectNavigationPublicationScope.CapturedEditor ||
        (scope == ObjectNavigationPublicationScope.ActiveEditor &&
          hasAggregateFocus);
      return !viewClosed && scopeCurrent && documentVersionMatched &&
        caretMatched && editorContextMatched && connectionMatched;
    }
  }

  internal static class ObjectNavigationOptionsStore
  {
    /// <summary>
    /// Kept as an int (1 on, 0 off) so that Interlocked.Exchange and Volatile.Read can share it
    /// across threads without a lock.
    /// </summary>
    private static int enabled = 1;
    internal const bool DefaultEnabled = true;

    internal static bool Enabled =>
      System.Threading.Volatile.Read(ref enabled) != 0;

    internal static void Update(bool value)
    {
      System.Threading.Interlocked.Exchange(ref enabled, value ? 1 : 0);
    }
  }
}

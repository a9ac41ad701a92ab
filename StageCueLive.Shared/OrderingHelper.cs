namespace StageCueLive.Shared;

/// <summary>
/// Pure ordering algorithms for list shifts:
/// dragging an item onto another one takes its slot and everything
/// between shifts by one.
/// </summary>
public static class OrderingHelper
{
    /// <summary>
    /// Move 'moved' to 'target's position using the collection's sorted order,
    /// shifting the rest. Orders are renumbered 0..N-1 and
    /// persisted back through 'setOrder'.
    /// </summary>
    public static void Reorder<T>(IEnumerable<T> items, T moved, T target, Func<T, int> getOrder, Action<T, int> setOrder) where T : class
    {
        // A null argument or dragging an item onto itself leaves every order untouched.
        if (moved == null || target == null) return;
        if (moved == target) return;

        // Sorting by the stored order first means duplicate or gapped order values are still
        // handled, and the renumbering below repairs them.
        var ordered = items.OrderBy(getOrder).ToList();
        // The target's index is looked up before removal, so the moved item lands in the target's
        // old slot whichever way it is dragged; for [A,B,C], moving A onto C gives [B,C,A].
        var targetIndex = ordered.IndexOf(target);
        if (!ordered.Remove(moved)) return;   // moved must be in this collection
        if (targetIndex < 0) return;
        ordered.Insert(targetIndex, moved);

        // Every item is rewritten, so orders come out as 0..N-1 even if they started as, say, 3,
        // 3, 7.
        for (int i = 0; i < ordered.Count; i++)
            setOrder(ordered[i], i);
    }

    /// <summary>
    /// Same drag-and-shift, but on a plain list in its own current order
    /// rather than one derived from an order key.
    /// </summary>
    public static bool MoveTo<T>(List<T> items, T moved, T target)
    {
        var from = items.IndexOf(moved);
        var to   = items.IndexOf(target);
        // Nothing changes when either item is missing or both are the same; the false return tells
        // the caller this.
        if (from < 0 || to < 0 || from == to) return false;

        items.RemoveAt(from);
        // Using the original target index places the item where the target stood; for list
        // [A,B,C], moving A onto C gives [B,C,A].
        items.Insert(to, moved);
        return true;
    }
}
